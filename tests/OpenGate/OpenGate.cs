// Test plugin: opens the survival gate (GameModes.SurvivalClosed) in the game of the test that installs it.
using MelonLoader;

[assembly: MelonInfo(typeof(Tests.OpenGate), "Test: survival gate open", "1", null)]
[assembly: MelonGame]

namespace Tests
{
    public class OpenGate : MelonMod
    {
        public override void OnInitializeMelon() { WanderNet.GameModes.SurvivalClosed = false; }
    }
}
