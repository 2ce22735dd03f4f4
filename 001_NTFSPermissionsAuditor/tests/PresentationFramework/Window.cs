// Test-only stand-in for the two WPF types that the tested view-model paths name in signatures: IDialogFacade's owner
// Window and the tab caption TextBlock (NewTabEventArgs.MenuText). Nothing creates them.
namespace System.Windows
{
    public class Window { }
}

namespace System.Windows.Controls
{
    public class TextBlock { }
}
