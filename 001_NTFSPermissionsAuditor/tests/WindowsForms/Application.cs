// Test-only stand-in for the one Windows Forms member the old-database migration reads.
namespace System.Windows.Forms
{
    public static class Application
    {
        public static string ExecutablePath => Environment.ProcessPath!;
    }
}
