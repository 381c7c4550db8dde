using PrideRen.App.Behaviors;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : Mvvm.ObservableObject, ISliderInteractionTarget
{
}
