using Common.Params;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LangStrResource
{
    /// <summary>
    /// Texts in the current language. The default language (Chinese, "zh-CN") is the text that the
    /// callers pass themselves; another language's texts come from the file "language.lang"
    /// embedded in this assembly, one "key=text" a line.
    /// </summary>
    public static class ModeBase
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// The text of key in the current language; text itself when that language lacks the key.
        /// </summary>
        public static string GetLangStrEx(string text, string key)
        {
            return texts.TryGetValue(key, out var value) ? value : text;
        }

        /// <summary>
        /// Switches the current language, then raises ConstValue.SwitchLanguage.
        /// </summary>
        public static void SwitchLanguage(string language)
        {
            var loaded = new Dictionary<string, string>();
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(language + ".lang");
            if (stream != null)
            {
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var split = line.IndexOf('=');
                        if (split > 0)
                            loaded[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
            texts = loaded;
            ConstValue.SwitchLanguage?.Invoke();
        }
    }
}
