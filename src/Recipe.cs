using System.Collections.Generic;
using System.Linq;

namespace Podgotvitelyat
{
    /// <summary>Рецептата от проверения пакет: въпроси, профили, стъпки и файлове.</summary>
    internal sealed class Recipe
    {
        public readonly Dictionary<string, object> Body;
        public readonly List<Dictionary<string, object>> Questions;
        public readonly List<Dictionary<string, object>> Steps;
        public readonly List<Dictionary<string, object>> Profiles;

        public Recipe(Dictionary<string, object> body)
        {
            Body = body;
            Questions = body.A("questions").Select(J.D).ToList();
            Steps = body.A("steps").Select(J.D).ToList();
            Profiles = body.A("profiles").Select(J.D).ToList();
        }

        /// <summary>
        /// Takes the files of a fresh bundle: the links of a bundle saved before a restart may have
        /// expired.
        /// </summary>
        public void RefreshFiles(Dictionary<string, object> fresh)
        {
            Body["files"] = fresh.D("files");
        }
    }
}
