#pragma warning disable CS1591

namespace iXTrigger.UiMain {
    
    
    /// <summary>
    /// IXTriggerMainView
    /// </summary>
    public partial class IXTriggerMainView : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 69 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Image AppIcon;
        
        #line default
        #line hidden
        
        
        #line 85 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Menu MainMenu;
        
        #line default
        #line hidden
        
        
        #line 154 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Grid SubViews;
        
        #line default
        #line hidden
        
        
        #line 159 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OnSelectReviewView;
        
        #line default
        #line hidden
        
        
        #line 174 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OnSelectThumbnailView;
        
        #line default
        #line hidden
        
        
        #line 189 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OnSelectImageView;
        
        #line default
        #line hidden
        
        
        #line 204 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OnSelectCameraSettingsView;
        
        #line default
        #line hidden
        
        
        #line 219 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OnSelectExpectedCamerasView;
        
        #line default
        #line hidden
        
        
        #line 234 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button AlarmButton;
        
        #line default
        #line hidden
        
        
        #line 248 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Grid Processing;
        
        #line default
        #line hidden
        
        
        #line 251 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.ContentControl TitleBar;
        
        #line default
        #line hidden
        
        
        #line 254 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.ContentControl InfoBar;
        
        #line default
        #line hidden
        
        
        #line 257 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.ContentControl Contents;
        
        #line default
        #line hidden
        
        
        #line 275 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.ListBox ProgressBarList;
        
        #line default
        #line hidden
        
        
        #line 291 "..\..\..\UiMain\IXTriggerMainView.xaml"
        internal System.Windows.Controls.Button OpenStatusBarWindow;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        public IXTriggerMainView() {
            InitializeComponent();
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/iXTrigger;V1.0.15;component/uimain/ixtriggermainview.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
                case 1:
                    this.AppIcon = ((System.Windows.Controls.Image)(target));
                    return;
                case 2:
                    this.MainMenu = ((System.Windows.Controls.Menu)(target));
                    return;
                case 3:
                    this.SubViews = ((System.Windows.Controls.Grid)(target));
                    return;
                case 4:
                    this.OnSelectReviewView = ((System.Windows.Controls.Button)(target));
                    return;
                case 5:
                    this.OnSelectThumbnailView = ((System.Windows.Controls.Button)(target));
                    return;
                case 6:
                    this.OnSelectImageView = ((System.Windows.Controls.Button)(target));
                    return;
                case 7:
                    this.OnSelectCameraSettingsView = ((System.Windows.Controls.Button)(target));
                    return;
                case 8:
                    this.OnSelectExpectedCamerasView = ((System.Windows.Controls.Button)(target));
                    return;
                case 9:
                    this.AlarmButton = ((System.Windows.Controls.Button)(target));
                    return;
                case 10:
                    this.Processing = ((System.Windows.Controls.Grid)(target));
                    return;
                case 11:
                    this.TitleBar = ((System.Windows.Controls.ContentControl)(target));
                    return;
                case 12:
                    this.InfoBar = ((System.Windows.Controls.ContentControl)(target));
                    return;
                case 13:
                    this.Contents = ((System.Windows.Controls.ContentControl)(target));
                    return;
                case 14:
                    this.ProgressBarList = ((System.Windows.Controls.ListBox)(target));
                    return;
                case 15:
                    this.OpenStatusBarWindow = ((System.Windows.Controls.Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
