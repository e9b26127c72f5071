/*
 * Tests how RepairInterpreter turns the text and exit code of DISM, SFC and chkdsk runs into an
 * IntegrityState, and how it combines a before, repair and after result into a RepairOutcome. Only
 * the English messages shown are recognised. For some tools the exit code decides the state
 * whatever the text says.
 */
using Platform.Core.Repair;

namespace Platform.Tests.Core;

public class RepairTests
{
    /// <summary>
    /// For DISM, a clean store needs the explicit no-corruption line, while "repairable" alone
    /// means Damaged. Exit 3010 gives NeedsRestart, but the same text with exit 0 gives Unknown, so
    /// the restart state comes from the code. Exits 1 and 740 fail even with localized text.
    /// </summary>
    [Theory]
    [InlineData("[==== 100.0% ====]\r\nThe component store is repairable.\r\nNo component store corruption detected.\r\n", 0, IntegrityState.Healthy)]
    [InlineData("The component store is repairable.\r\nThe operation completed successfully.", 0, IntegrityState.Damaged)]
    [InlineData("Error: 0x800f081f\r\nThe source files could not be found.", 1, IntegrityState.Failed)]
    [InlineData("Please restart Windows to complete this operation.", 3010, IntegrityState.NeedsRestart)]
    [InlineData("Please restart Windows to complete this operation.", 0, IntegrityState.Unknown)]
    [InlineData("Fehler: 740", 740, IntegrityState.Failed)]
    public void Dism_output_is_interpreted(string output, int exit, IntegrityState expected)
        => Assert.Equal(expected, RepairInterpreter.Dism(output, exit).State);

    /// <summary>
    /// SFC is always called with exit 0 here, so the state comes from the text alone. Both repair
    /// messages start "found corrupt files", and the wording after that separates Repaired from
    /// PartlyRepaired. The German line shows that unrecognised text gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("Windows Resource Protection found corrupt files and successfully repaired them.", IntegrityState.Repaired)]
    [InlineData("Windows Resource Protection found corrupt files but was unable to fix some of them.", IntegrityState.PartlyRepaired)]
    [InlineData("Windows Resource Protection found integrity violations.", IntegrityState.Damaged)]
    [InlineData("Windows Resource Protection did not find any integrity violations.", IntegrityState.Healthy)]
    [InlineData("There is a system repair pending which requires reboot to complete.", IntegrityState.NeedsRestart)]
    [InlineData("Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", IntegrityState.Unknown)]
    public void Sfc_output_is_interpreted(string output, IntegrityState expected)
        => Assert.Equal(expected, RepairInterpreter.Sfc(output, 0).State);

    [Fact]
    public void Sfc_quotes_the_line_it_decided_on()
    {
        // The evidence is the matched message without its line break, not the progress line before
        // it.
        var r = RepairInterpreter.Sfc("Verification 100% complete.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n", 0);
        Assert.Equal("Windows Resource Protection did not find any integrity violations.", r.EvidenceLine);
    }

    /// <summary>
    /// Exit 3 means Damaged even with empty or access-denied text, while exit 1 with the same
    /// denial text is Failed. With exit 0 the text separates "found no problems" from "found
    /// problems".
    /// </summary>
    [Theory]
    [InlineData("Windows has scanned the file system and found no problems.\nNo further action is required.", 0, IntegrityState.Healthy)]
    [InlineData("Windows has scanned the file system and found problems.\nRun CHKDSK /SPOTFIX.", 0, IntegrityState.Damaged)]
    [InlineData("", 3, IntegrityState.Damaged)]
    [InlineData("Access Denied as you do not have sufficient privileges.", 3, IntegrityState.Damaged)]
    [InlineData("Access Denied as you do not have sufficient privileges.", 1, IntegrityState.Failed)]
    public void Chkdsk_output_is_interpreted(string output, int exit, IntegrityState expected)
        => Assert.Equal(expected, RepairInterpreter.Chkdsk(output, exit).State);

    /// <summary>
    /// Wraps a bare state with empty text and null evidence, so Outcome is judged on states alone.
    /// </summary>
    static IntegrityResult R(IntegrityState s) => new(s, "", null);

    /// <summary>
    /// With damage found before the repair: Healthy after means Resolved, and NeedsRestart after
    /// carries through. A failed repair with damage left is Failed, a partial repair is
    /// PartiallyResolved, and an Unknown after-check is Unresolved even though the repair reported
    /// Repaired.
    /// </summary>
    [Theory]
    [InlineData(IntegrityState.Damaged, IntegrityState.Repaired, IntegrityState.Healthy, RepairOutcome.Resolved)]
    [InlineData(IntegrityState.Damaged, IntegrityState.Repaired, IntegrityState.NeedsRestart, RepairOutcome.NeedsRestart)]
    [InlineData(IntegrityState.Damaged, IntegrityState.Failed, IntegrityState.Damaged, RepairOutcome.Failed)]
    [InlineData(IntegrityState.Damaged, IntegrityState.PartlyRepaired, IntegrityState.Damaged, RepairOutcome.PartiallyResolved)]
    [InlineData(IntegrityState.Damaged, IntegrityState.Repaired, IntegrityState.Unknown, RepairOutcome.Unresolved)]
    public void Repair_outcome_combines_before_repair_and_after(IntegrityState before, IntegrityState repair, IntegrityState after, RepairOutcome expected)
        => Assert.Equal(expected, RepairInterpreter.Outcome(R(before), R(repair), R(after)));
}
