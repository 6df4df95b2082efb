namespace InSight.UiMain.UiProtoTypeView
{
    public partial class ProtoTypeView
    {
        public ProtoTypeView()
        {
            // Loads the controls declared in this view's XAML.
            InitializeComponent();
        }
    }
}
