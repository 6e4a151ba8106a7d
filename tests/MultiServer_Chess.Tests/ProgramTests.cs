/*
 * Starts the full server, checks its log for the database connection, makes one Join and one lobby
 * connect from a client, then stops it with Enter and checks the disconnect message.
 */
using Xunit;

namespace MultiServer_Chess.Tests
{
    public class ProgramTests
    {
        // 작업 1: 두 끝점이 열리고 DB에 연결되며, 엔터로 멈추면 DB 연결도 닫힘.
        [Fact]
        public void StartsBothEndpointsAndStopsOnEnter()
        {
            using (Server server = new Server())
            {
                Assert.Contains("데이터 베이스 연결", server.Output);
                using (Client client = new Client())
                {
                    Assert.True(client.Chess().Join("Player01"));
                    client.Lobby().RoomListConnect("Player01");
                }
                Assert.True(server.Stop());
                Assert.Contains("데이터베이스 연결 해제", server.Output);
            }
        }
    }
}
