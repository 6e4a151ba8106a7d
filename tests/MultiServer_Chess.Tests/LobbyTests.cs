using System;
using System.Text.RegularExpressions;
using Xunit;

namespace MultiServer_Chess.Tests
{
    // 로비 세션은 방 목록 방송을 받음. 양방향 콜백이 남은 세션으로는 다시 보내지 않음 (README의 Mono 참고).
    public class LobbyTests : IDisposable
    {
        readonly Server server = new Server();
        public void Dispose() { server.Dispose(); }

        // 작업 4, 5: 로비에 들어온 두 세션 모두 새 방이 담긴 목록(Idx#RoomType#RoomName#Now#Max$)을 받음.
        [Fact]
        public void MakeGameRoomTellsLobby()
        {
            using (Client a = new Client())
            using (Client b = new Client())
            using (Client owner = new Client())
            {
                IUserList lobbyA = a.Lobby(), lobbyB = b.Lobby(), rooms = owner.Lobby();
                lobbyA.RoomListConnect("Lobby01");
                lobbyB.RoomListConnect("Lobby02");
                rooms.MakeGameRoom(0, 2, "방01", 1, 2, "Owner01");
                Assert.True(a.WaitFor(e => Regex.IsMatch(e, @"^InsertRoom (.*\$)?\d+#2#방01#1#2\$")));
                Assert.True(b.WaitFor(e => Regex.IsMatch(e, @"^InsertRoom (.*\$)?\d+#2#방01#1#2\$")));
            }
        }

        // 작업 6: 저장된 방 모두가 UpdateRoom으로 옴.
        [Fact]
        public void ListUpdateSendsStoredRooms()
        {
            using (Client a = new Client())
            using (Client owner = new Client())
            {
                IUserList rooms = owner.Lobby(), lobby = a.Lobby();
                rooms.MakeGameRoom(0, 2, "방02", 1, 2, "Owner02");
                rooms.MakeGameRoom(0, 4, "방03", 2, 4, "Owner03");
                lobby.RoomListConnect("Lobby03");
                rooms.ListUpdate();
                Assert.True(a.WaitFor(e => e.StartsWith("UpdateRoom ") && e.Contains("#2#방02#1#2$") && e.Contains("#4#방03#2#4$")));
            }
        }

        // 작업 7: 지운 방은 DeleteRoom으로 알리고 목록에서 빠짐. 없는 방을 지우면 아무것도 방송하지 않음.
        [Fact]
        public void DeleteListRemovesTheRoom()
        {
            using (Client a = new Client())
            using (Client owner = new Client())
            {
                IUserList rooms = owner.Lobby(), nobody = owner.Lobby(), lobby = a.Lobby();
                rooms.MakeGameRoom(0, 2, "방04", 1, 2, "Owner04");
                lobby.RoomListConnect("Lobby04");
                nobody.DeleteList("Nobody04"); // 서버에서 예외: 이 세션은 끝남
                rooms.DeleteList("Owner04");
                Assert.True(a.WaitFor("DeleteRoom Owner04"));
                rooms.ListUpdate();
                Assert.True(a.WaitFor(e => e.StartsWith("UpdateRoom ")));
                Assert.DoesNotContain("DeleteRoom Nobody04", a.Events);
                Assert.DoesNotContain(a.Events, e => e.Contains("방04"));
            }
        }

        // 작업 8: 로비에 있는 이름이면 ReturnUserName, 모르는 이름이면 아무것도 없음.
        [Fact]
        public void GetUserNameFindsLobbyUser()
        {
            using (Client a = new Client())
            using (Client finder = new Client())
            {
                IUserList lobbyA = a.Lobby(), lobby = finder.Lobby();
                lobbyA.RoomListConnect("Lobby05");
                lobby.ListUpdate(); // 세션을 엶 (GetUserName은 세션을 열지 않음)
                lobby.GetUserName("Nobody05");
                lobby.GetUserName("Lobby05");
                Assert.True(a.WaitFor("ReturnUserName Lobby05"));
                Assert.DoesNotContain("ReturnUserName Nobody05", a.Events);
            }
        }
    }
}
