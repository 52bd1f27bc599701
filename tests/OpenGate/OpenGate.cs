// Test plugin: opens the survival gate (GameModes.SurvivalClosed) in the game of the test that installs it.
using MelonLoader;

[assembly: MelonInfo(typeof(Tests.OpenGate), "Test: survival gate open", "1", null)]
[assembly: MelonGame]

namespace Tests
{
    public class OpenGate : MelonMod
    {
        public override void OnInitializeMelon()
        {
            WanderNet.GameModes.SurvivalClosed = false;
            // The survival map's size is a setting in the mod's code (BigMap.Area, 1 = normal); a test may set it.
            if (float.TryParse(System.Environment.GetEnvironmentVariable("OPEN_GATE_MAP_AREA"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float area)) WanderNet.BigMap.Area = area;
        }
    }
}
