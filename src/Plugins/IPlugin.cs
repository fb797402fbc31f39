using DersProgrami.Services;

namespace DersProgrami.Plugins
{
    /// <summary>
    /// Standart Eklenti Arayüzü.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>Eklenti Adı</summary>
        string Name { get; }

        /// <summary>Araç açıklaması</summary>
        string Description { get; }

        /// <summary>Eklentinin ana fonksiyonu</summary>
        void Execute(DataService dataService);
    }
}
