namespace jalroRio
{
    /// <summary>
    /// The program's texts by language: a row a text, column 0 the text as the code writes it.
    /// </summary>
    internal class languageTable
    {
        static readonly string[][] table = new string[0][];

        public static string get_languageText(string str, int language)
        {
            foreach (string[] row in table)
            {
                if (row[0] == str && language >= 0 && language < row.Length)
                {
                    return row[language];
                }
            }
            return str;
        }
    }
}
