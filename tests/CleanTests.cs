/*
 * Checks how ClamEngine disposes of a ThreatItem: Quarantine moves the file into a quarantine
 * folder under LocalAppData and Delete removes it. Each sets the item's Action on success and
 * returns false when the file is already gone.
 */
using SollaVik.Models;
using SollaVik.Services;

namespace SollaVik.Tests;

/// <summary>
/// Kept in the shared collection because UseLocalAppData sets XDG_DATA_HOME for the whole process.
/// </summary>
[Collection("Entorno")]
public class CleanTests
{
    [Fact]
    public async Task Quarantine_MovesTheFileUnderATimestampedName()
    {
        var appData = TestEnv.UseLocalAppData();
        var file = Path.Combine(TestEnv.NewDir(), "malo.exe");
        File.WriteAllText(file, "contenido");
        var threat = new ThreatItem { FilePath = file, ThreatName = "Eicar-Test-Signature" };

        Assert.True(await new ClamEngine().Quarantine(threat));

        Assert.False(File.Exists(file));
        var moved = Assert.Single(Directory.GetFiles(Path.Combine(appData, "VellaBexPreCheck", "quarantine")));
        // The name must be eight digits, an underscore, six digits, an underscore, then the
        // original name with ".quarantine" appended.
        Assert.Matches(@"^\d{8}_\d{6}_malo\.exe\.quarantine$", Path.GetFileName(moved));
        Assert.Equal("contenido", File.ReadAllText(moved));
        Assert.Equal("En cuarentena", threat.Action);
    }

    [Fact]
    public async Task Quarantine_OfAFileThatIsGone_ReturnsFalseAndKeepsTheAction()
    {
        TestEnv.UseLocalAppData();
        var threat = new ThreatItem { FilePath = Path.Combine(TestEnv.NewDir(), "ya-no-existe.exe") };

        Assert.False(await new ClamEngine().Quarantine(threat));
        // A failed move leaves Action at its default value, "Cuarentena".
        Assert.Equal("Cuarentena", threat.Action);
    }

    [Fact]
    public void Delete_RemovesTheFile_AndFailsForAFileAlreadyGone()
    {
        var file = Path.Combine(TestEnv.NewDir(), "malo.exe");
        File.WriteAllText(file, "contenido");
        var threat = new ThreatItem { FilePath = file };
        var engine = new ClamEngine();

        Assert.True(engine.Delete(threat));
        Assert.False(File.Exists(file));
        Assert.Equal("Eliminado", threat.Action);

        // This is a fresh ThreatItem for the path that was just deleted, so Delete must return
        // false rather than throw.
        Assert.False(engine.Delete(new ThreatItem { FilePath = file }));
    }
}
