/*
 * Walks InputWizardViewModel through adding two suggested inputs to a monitor that knows only HDMI
 * 1. Each input is tested on FakeMonitors, with a yes answer for the first and a no for the
 * second. A confirmed input joins the monitor's list and stays as a wizard row. A rejected one
 * drops from the rows and is remembered on the profile.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;
using PrideRen.Tests.Core;

namespace PrideRen.Tests.Program;

public class InputWizardTests
{
    [Fact]
    public void AConfirmedInputJoinsTheMonitorAndARejectedOneIsRemembered()
    {
        var control = new FakeMonitors();
        var profile = new MonitorProfile { StableId = "mon-A" };
        var monitor = new MonitorEditorViewModel(
            Snapshots.Monitor("mon-A", inputs: [new InputSource(0x11, "HDMI 1", false)]), profile, control, _ => { });
        var wizard = new InputWizardViewModel(monitor, null, control, _ => { });

        // Adds the suggestion, starts and confirms a test switch on its new row, and leaves that
        // row waiting for the yes-or-no answer.
        InputWizardRowViewModel Test(InputWizardAddableViewModel addition)
        {
            addition.AddCommand.Execute(null);
            var row = wizard.Rows.Last();
            row.RequestTestCommand.Execute(null);
            row.ConfirmTestCommand.Execute(null);
            Assert.True(row.IsAwaitingConfirmation);
            return row;
        }

        var works = wizard.AvailableAdditions[0];
        Test(works).ConfirmYesCommand.Execute(null);
        // Taken after the first addition, index 0 now gives a different suggestion, as the final
        // asserts show by keeping its code out of both lists.
        var fails = wizard.AvailableAdditions[0];
        Test(fails).ConfirmNoCommand.Execute(null);

        // One monitor call is made per tested input.
        Assert.Equal(2, control.Calls.Count);
        Assert.Equal([0x11, works.Code], monitor.Inputs.Select(input => input.Code));
        Assert.Equal([0x11, works.Code], wizard.Rows.Select(row => row.Code));
        Assert.True(wizard.HasConfirmedInputs);
        Assert.Equal(new RejectedInputSuggestion(fails.Code, fails.Name), Assert.Single(profile.RejectedInputSuggestions));
    }
}
