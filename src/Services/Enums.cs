namespace DersProgrami.Services
{
    /// <summary>Kullanıcı rol seviyeleri.</summary>
    public enum UserRoleLevel
    {
        /// <summary>
        /// Values are implicitly 0, 1 and 2, so inserting a member renumbers the ones after it.
        /// </summary>
        Viewer,
        Editor,
        Admin
    }

    /// <summary>Uygulamanın hangi modda çalışacağını belirler.</summary>
    public enum AccessMode
    {
        /// <summary>Henüz karar verilmemiş.</summary>
        None,

        /// <summary>Lisanslı mod.</summary>
        Licensed,

        /// <summary>Deneme sürümü.</summary>
        DemoTrial,

        /// <summary>Kısıtlı mod.</summary>
        Restricted
    }
}
