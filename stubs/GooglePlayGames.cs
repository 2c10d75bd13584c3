// Stand-in for Google Play Games (GooglePlayGames, GooglePlayGames.BasicApi), a sign-in and leaderboard service that
// is not rebuilt: sign-in succeeds and is printed; reported scores and achievements are kept in memory; LoadScores answers with
// the top rowCount kept scores of that board, best first; ShowLeaderboardUI prints the board.
using System;
using System.Collections.Generic;
using System.Linq;
using GooglePlayGames.BasicApi;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform, ILocalUser
    {
        readonly Dictionary<string, List<long>> boards = new Dictionary<string, List<long>>();
        readonly HashSet<string> achievements = new HashSet<string>();

        public static PlayGamesPlatform Instance { get; } = new PlayGamesPlatform();

        public static bool DebugLogEnabled { get; set; }

        public static PlayGamesPlatform Activate()
        {
            Social.Active = Instance;
            return Instance;
        }

        public ILocalUser localUser => this;

        public void Authenticate(Action<bool> callback)
        {
            Console.WriteLine("[play games] signed in");
            callback(true);
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            if (!boards.ContainsKey(board))
            {
                boards[board] = new List<long>();
            }
            // Every reported score is kept, so one player can fill several rows, while a real
            // leaderboard keeps only each player's best.
            boards[board].Add(score);
            Console.WriteLine("[play games] score " + score + " reported to " + board);
            callback(true);
        }

        /// <summary>
        /// progress is ignored and any call unlocks, while the real plugin reveals the achievement
        /// at 0 and unlocks it at 100.
        /// </summary>
        public void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            achievements.Add(achievementID);
            Console.WriteLine("[play games] achievement " + achievementID + " unlocked");
            callback(true);
        }

        /// <summary>
        /// start, collection and timeSpan are ignored here, while the real service filters by them.
        /// </summary>
        public void LoadScores(string leaderboardId, LeaderboardStart start, int rowCount, LeaderboardCollection collection, LeaderboardTimeSpan timeSpan, Action<LeaderboardScoreData> callback)
        {
            List<long> scores = boards.TryGetValue(leaderboardId, out List<long> kept) ? kept : new List<long>();
            callback(new LeaderboardScoreData { Scores = scores.OrderByDescending(s => s).Take(rowCount).Select(s => (IScore)new Score(s)).ToArray() });
        }

        public void ShowLeaderboardUI(string leaderboardId)
        {
            List<long> scores = boards.TryGetValue(leaderboardId, out List<long> kept) ? kept : new List<long>();
            Console.WriteLine("[play games] leaderboard " + leaderboardId + ": " + (scores.Count == 0 ? "no scores" : string.Join(", ", scores.OrderByDescending(s => s))));
        }

        class Score : IScore
        {
            public Score(long value)
            {
                this.value = value;
            }

            public long value { get; }
        }
    }
}

namespace GooglePlayGames.BasicApi
{
    public enum LeaderboardStart
    {
        TopScores
    }

    public enum LeaderboardCollection
    {
        Public
    }

    public enum LeaderboardTimeSpan
    {
        Daily
    }

    public class LeaderboardScoreData
    {
        public IScore[] Scores { get; internal set; }
    }
}
