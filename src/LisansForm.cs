namespace DersProgrami
{
    // Placeholder until its issue is done.
    public class LisansForm : Form
    {
        public LisansForm(bool startup)
        {
        }
    }
}
