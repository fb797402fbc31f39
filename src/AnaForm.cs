namespace DersProgrami
{
    // Placeholder until its issue is done.
    public class AnaForm : Form
    {
        public void RefreshCurrentPanel() { }
        public void ApplyTheme(Color color) { }
    }
}
