namespace Landezo.Properties
{
    /// <summary>
    /// The licence texts the licence dialog shows, as RTF per language. The wording of the licence
    /// is not part of the program's code, so each text is a placeholder.
    /// </summary>
    internal static class Resources
    {
        private const string Placeholder = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 {0}\par}";

        internal static string lic_de_DE { get { return Placeholder.Replace("{0}", "Lizenzvertrag (Platzhalter)."); } }
        internal static string lic_en_US { get { return Placeholder.Replace("{0}", "License agreement (placeholder)."); } }
        internal static string lic_pt_BR { get { return Placeholder.Replace("{0}", "Contrato de licen\\'e7a (espa\\'e7o reservado)."); } }
        internal static string lic_fr_FR { get { return Placeholder.Replace("{0}", "Contrat de licence (espace r\\'e9serv\\'e9)."); } }
        internal static string lic_zh_CN { get { return Placeholder.Replace("{0}", "License agreement (placeholder)."); } }
    }
}
