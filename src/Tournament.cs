/*
 * Holds one tournament result with its participant list. AddTournament stores the users as one
 * comma-joined string, and ToString leaves them out.
 */
using System;
using System.Collections.Generic;

namespace MultiServer_Chess
{
    public class Tournament
    {
        public int Idx { get; set; }
        public DateTime Date { get; set; }
        public string NickName { get; set; }
        public List<string> Users { get; set; }
        public string Winner { get; set; }

        public Tournament(int idx, DateTime date, string nickname, List<string> users, string winner)
        {
            Idx = idx;
            Date = date;
            NickName = nickname;
            Users = users;
            Winner = winner;
        }

        public override string ToString()
        {
            return $"{Idx}\t{Date}\t{NickName}\t{Winner}";
        }
    }
}
