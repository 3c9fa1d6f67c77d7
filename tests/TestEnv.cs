namespace SollaVik.Tests;

/// <summary>Las pruebas que cambian variables de entorno o el directorio de trabajo no corren a la vez.</summary>
[CollectionDefinition("Entorno")]
public class EntornoCollection { }

internal static class TestEnv
{
    /// <summary>Root del servidor sustituto (stubs/server) que arranca tests/run.sh.</summary>
    public static string StubRoot => Environment.GetEnvironmentVariable("STUB_SERVER_ROOT")
        ?? throw new InvalidOperationException("STUB_SERVER_ROOT no está definido: use bash tests/run.sh");

    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellabex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// En Linux LocalAppData sigue a XDG_DATA_HOME, y .NET devuelve "" si la carpeta aún no existe.
    /// </summary>
    public static string UseLocalAppData()
    {
        var dir = NewDir();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }
}
