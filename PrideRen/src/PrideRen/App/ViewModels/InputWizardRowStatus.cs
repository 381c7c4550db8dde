/*
 * Input wizard row statuses, from NotTested through testing and confirmation steps to Confirmed or
 * Rejected.
 */
namespace PrideRen.App.ViewModels;

public enum InputWizardRowStatus
{
    NotTested = 0,
    AwaitingTestConfirmation = 1,
    Testing = 2,
    AwaitingConfirmation = 3,
    Confirmed = 4,
    Rejected = 5,
}
