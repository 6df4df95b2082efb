using System.Collections.ObjectModel;

namespace InSight.UiMain.UiAerial
{
    /// <summary>
    /// The page of all camera tabs together.
    /// </summary>
    public class AerialAllCameraViewModel
    {
        public ObservableCollection<AerialCameraViewModel> CameraViewModelList { get; } = new ObservableCollection<AerialCameraViewModel>();
    }
}
