using System;
using System.Threading;
using Xunit;

namespace MultiServer_Chess.Tests
{
    public class ChessTests : IDisposable
    {
        // 테스트마다 새 서버: Mono의 WCF에서 끝난 세션의 스레드가 다음 테스트를 막지 않게.
        readonly Server server = new Server();
        public void Dispose() { server.Dispose(); }

        // 작업 2: 목록의 이름은 true, 참여한 모두가 UserEnter를 받음. 목록에 없는 이름은 false, 아무도 통보받지 않음.
        [Fact]
        public void JoinTellsEveryJoinedPlayer()
        {
            using (Client a = new Client())
            using (Client b = new Client())
            using (Client stranger = new Client())
            {
                IChess chessA = a.Chess(), chessB = b.Chess(), chessStranger = stranger.Chess();
                Assert.True(chessA.Join("Player01"));
                Assert.True(chessB.Join("Player02"));
                Assert.True(a.WaitFor("UserEnter Player02"));
                Assert.True(b.WaitFor("UserEnter Player02"));

                Assert.False(chessStranger.Join("Stranger"));
                Thread.Sleep(1000);
                Assert.DoesNotContain("UserEnter Stranger", a.Events);
                Assert.Equal(2, a.Events.Count);
            }
        }

        // 작업 3: 나간 플레이어는 이후 통보를 받지 않고, 남은 사람은 다음 참여를 받으며, 끊긴 콜백이 UserLeave를 되풀이하지 않음.
        [Fact]
        public void LeaveRemovesThePlayer()
        {
            using (Client stays = new Client())
            using (Client leaves = new Client())
            using (Client drops = new Client())
            using (Client next = new Client())
            {
                // 양방향 콜백이 남은 세션 대신 새 채널로 Leave (README의 Mono 참고).
                IChess chessStays = stays.Chess(), chessLeaves = leaves.Chess(), chessDrops = drops.Chess();
                IChess leave = leaves.Chess(), chessNext = next.Chess();
                Assert.True(chessStays.Join("Player03"));
                Assert.True(chessLeaves.Join("Player04"));
                Assert.True(chessDrops.Join("Player05"));
                Assert.True(stays.WaitFor("UserEnter Player05"));
                drops.Dispose(); // Leave 없이 끊김

                leave.Leave("Player04");
                Assert.True(stays.WaitFor("UserLeave Player04"));

                Assert.True(chessNext.Join("Player06"));
                Assert.True(stays.WaitFor("UserEnter Player06"));
                Thread.Sleep(1000);
                Assert.DoesNotContain("UserEnter Player06", leaves.Events);
                Assert.Equal(new[] { "UserLeave Player04" }, stays.Events.FindAll(e => e.StartsWith("UserLeave")));
            }
        }
    }
}
