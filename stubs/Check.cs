// Stand-in for the Galralin framework: argument checks.
namespace Ixtetor.Galralin;

public static class Check
{
    public static T NotNull<T>(T value, string parameterName)
    {
        if (value == null)
        {
            throw new ArgumentNullException(parameterName);
        }

        return value;
    }
}
