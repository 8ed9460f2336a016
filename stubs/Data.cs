// Stand-in for the Galralin framework: names the connection string that a DbContext reads.
namespace Ixtetor.Galralin.Data;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class ConnectionStringNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
