namespace DersProgrami
{
    // Placeholder until its issue is done.
    public class TestForm : Form
    {
    }
}
