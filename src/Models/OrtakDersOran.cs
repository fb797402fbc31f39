/*
 * Holds a course code and name with an integer percentage value.
 */
namespace DersProgrami.Models
{
    public class OrtakDersOran
    {
        public string DersKodu { get; set; }
        public string DersAdi { get; set; }
        public int OranYuzde { get; set; }
        public OrtakDersOran() { }
    }
}
