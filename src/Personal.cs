/*
 * Holds one finished game between NickName and Other, with its winner. AddPersonal stores only
 * NickName, Other and Winner and takes the date from getdate().
 */
using System;

namespace MultiServer_Chess
{
    public class Personal
    {
        public int Idx { get; set; }
        public DateTime Date { get; set; }
        public string NickName { get; set; }
        public string Other { get; set; }
        public string Winner { get; set; }

        public Personal(int idx, DateTime date, string nickname, string other, string winner)
        {
            Idx = idx;
            Date = date;
            NickName = nickname;
            Other = other;
            Winner = winner;
        }

        public override string ToString()
        {
            return $"{Idx}\t{Date}\t{NickName}\t{Other}\t{Winner}";
        }
    }
}
