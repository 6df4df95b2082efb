namespace iXTrigger.UiMain
{
    public partial class IXTriggerMainView
    {
        public IXTriggerMainView()
        {
            InitializeComponent();
        }
    }
}
