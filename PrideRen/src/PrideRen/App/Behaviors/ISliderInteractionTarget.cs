/*
 * Declares three parameterless slider input calls, ArmInput, BeginInput and EndInput, that return
 * nothing.
 */
namespace PrideRen.App.Behaviors;

internal interface ISliderInteractionTarget
{
    void ArmInput();

    void BeginInput();

    void EndInput();
}
