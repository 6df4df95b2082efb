using System.Windows;

namespace iXTrigger.UiMain
{
    public partial class IXTriggerMainView
    {
        public IXTriggerMainView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Files and folders dropped where the window allows it (AllowDrop) go to the project.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && DataContext is IXTriggerMainViewModel viewModel)
            {
                viewModel.AddDroppedFiles(paths);
            }
        }
    }
}
