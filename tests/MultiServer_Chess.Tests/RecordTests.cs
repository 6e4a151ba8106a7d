using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace MultiServer_Chess.Tests
{
    // WbDB를 SQL Server 스탠드인 위에서 직접 부름.
    public class RecordTests : IClassFixture<Server>
    {
        // 작업 9: 닉네임의 기록이 서버 날짜와 함께 Idx, Date, NickName, Other, Winner로 돌아오고, 다른 닉네임의 기록은 오지 않음.
        [Fact]
        public void PersonalRecordsComeBackByNickName()
        {
            List<string> rows = new List<string>();
            WbDB.Singleton.Open();
            try
            {
                WbDB.Singleton.AddPersonal(new Personal(0, DateTime.MinValue, "Player01", "Player02", "Player01"));
                WbDB.Singleton.AddPersonal(new Personal(0, DateTime.MinValue, "Player01", "Player03", "Player03"));
                WbDB.Singleton.AddPersonal(new Personal(0, DateTime.MinValue, "Player02", "Player04", "Player04"));
                WbDB.Singleton.SelectPersonalRecord("Player01", rows);
            }
            finally
            {
                WbDB.Singleton.Close();
            }
            // Rows come flat, five fields per record: two Player01 records give 10 entries at
            // indexes 0–4 and 5–9, and Player02's record is left out.
            Assert.Equal(10, rows.Count);
            Assert.Equal(new[] { "1", "Player01", "Player02", "Player01" }, new[] { rows[0], rows[2], rows[3], rows[4] });
            Assert.Equal(new[] { "2", "Player01", "Player03", "Player03" }, new[] { rows[5], rows[7], rows[8], rows[9] });
            // The date checked is the one the server stored, within a minute of now, not the
            // DateTime.MinValue passed in.
            Assert.InRange(DateTime.Parse(rows[1]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        // 작업 10: 토너먼트 기록이 참가자들과 함께 돌아옴.
        [Fact]
        public void TournamentRecordKeepsItsPlayers()
        {
            List<string> rows = new List<string>();
            WbDB.Singleton.Open();
            try
            {
                WbDB.Singleton.AddTournament(new Tournament(0, DateTime.MinValue, "Player01", new List<string> { "Player01", "Player02", "Player03" }, "Player02"));
                WbDB.Singleton.SelectTournamentRecord("Player01", rows);
            }
            finally
            {
                WbDB.Singleton.Close();
            }
            // GetRange(2, 3) skips Idx and Date, leaving nickname, the comma-joined players, and
            // the winner.
            Assert.Equal(new[] { "Player01", "Player01,Player02,Player03", "Player02" }, rows.GetRange(2, 3));
            Assert.Equal(5, rows.Count);
        }

        // 작업 5, 6의 WbDB: 여러 세션이 동시에 방을 만들고 목록을 읽어도 같이 쓰는 연결이 깨지지 않고 모두 저장됨.
        [Fact]
        public void RoomListCallsAtTheSameTime()
        {
            string rooms = string.Empty;
            WbDB.Singleton.Open();
            try
            {
                // Forty iterations on pool threads each add a room and read the list through the
                // one shared connection.
                Parallel.For(0, 40, i =>
                {
                    string temp = string.Empty;
                    WbDB.Singleton.AddRoomList(new Room(0, 2, "방" + i, 1, 2, "Owner" + i));
                    WbDB.Singleton.SelectRoomList(ref temp);
                });
                WbDB.Singleton.SelectRoomList(ref rooms);
            }
            finally
            {
                WbDB.Singleton.Close();
            }
            // Each room ends in '$', so 40 rooms split into 41 parts, the last one empty.
            Assert.Equal(40, rooms.Split('$').Length - 1);
        }

        [Fact]
        public void CallsNeedAnOpenConnection()
        {
            // Assert.Throws needs the exact type, so this passes only if WbDB throws Exception
            // itself, not a subclass.
            Exception e = Assert.Throws<Exception>(() => WbDB.Singleton.AddPersonal(new Personal(0, DateTime.MinValue, "Player01", "Player02", "Player01")));
            Assert.Equal("DB 미연결 상태", e.Message);
        }
    }
}
