using UnityEngine;
using Xunit;

namespace FanRunnerTestClone.Tests
{
    public class SpawnTests
    {
        [Fact]
        public void SpawnKeySpawnsCloneThreeUnitsAheadOfPlayer()
        {
            using (var host = new GameHost())
            {
                host.Play(0.1f);
                host.Press(KeyCode.F7);
                var clones = GameHost.Clones();
                Assert.Single(clones);
                Vector3 position = clones[0].transform.position;
                Assert.Equal(0f, position.x, 3);
                Assert.Equal(3f, position.z, 3);
                Assert.Equal("RUNNER TEST CLONE SPAWNED", MissionUI.instance.messageText);
            }
        }
    }
}
