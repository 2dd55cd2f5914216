using System.Globalization;

namespace App.Licensing
{
    /// <summary>
    /// Stand-in for the hidden string table: the texts are not part of this project, so each
    /// lookup returns its id as invariant decimal text (5155 gives "5155").
    /// </summary>
    internal static class MessageCatalog
    {
        public static string GetString(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
