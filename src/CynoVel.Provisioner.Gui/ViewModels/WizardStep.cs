/*
 * Defines the four wizard states: input, running, success and error.
 */
namespace CynoVel.Provisioner.Gui.ViewModels;

public enum WizardStep
{
    Input,
    Running,
    Success,
    Error,
}
