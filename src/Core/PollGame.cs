namespace TalleZa.Installer.Core
{
    /// <summary>One game in the vote for the next voice-over.</summary>
    public sealed class PollGame
    {
        public string Id, Title, Cover;
        /// <summary>Extra words the search matches besides the title.</summary>
        public string Find;
        public int Votes;
        public bool Voted;

        public static PollGame From(J j)
        {
            return new PollGame
            {
                Id = j["id"].Str(), Title = j["title"].Str(), Cover = j["cover"].Str(), Find = j["find"].Str(),
                Votes = (int)j["votes"].Long(), Voted = j["voted"].Bool()
            };
        }
    }
}
