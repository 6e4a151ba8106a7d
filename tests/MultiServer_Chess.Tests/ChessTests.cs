using System.Threading;
using Xunit;

namespace MultiServer_Chess.Tests
{
    public class ChessTests : IClassFixture<Server>
    {
        // 작업 2: 목록의 이름은 true, 참여한 모두가 UserEnter를 받음. 목록에 없는 이름은 false, 아무도 통보받지 않음.
        [Fact]
        public void JoinTellsEveryJoinedPlayer()
        {
            using (Client a = new Client())
            using (Client b = new Client())
            using (Client stranger = new Client())
            {
                Assert.True(a.Chess().Join("Player01"));
                Assert.True(b.Chess().Join("Player02"));
                Assert.True(a.WaitFor("UserEnter Player02"));
                Assert.True(b.WaitFor("UserEnter Player02"));

                Assert.False(stranger.Chess().Join("Stranger"));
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
                Assert.True(stays.Chess().Join("Player03"));
                Assert.True(leaves.Chess().Join("Player04"));
                Assert.True(drops.Chess().Join("Player05"));
                Assert.True(stays.WaitFor("UserEnter Player05"));
                drops.Dispose(); // Leave 없이 끊김

                // 양방향 콜백이 남은 세션 대신 새 채널로 Leave (README의 Mono 참고).
                leaves.Chess().Leave("Player04");
                Assert.True(stays.WaitFor("UserLeave Player04"));

                Assert.True(next.Chess().Join("Player06"));
                Assert.True(stays.WaitFor("UserEnter Player06"));
                Thread.Sleep(1000);
                Assert.DoesNotContain("UserEnter Player06", leaves.Events);
                Assert.Equal(new[] { "UserLeave Player04" }, stays.Events.FindAll(e => e.StartsWith("UserLeave")));
            }
        }
    }
}
