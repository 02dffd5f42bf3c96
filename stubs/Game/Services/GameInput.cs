// Stand-in for the game's input and shop helpers: GameInput (the pause press, from the keyboard's
// Escape or Rewired's Pause action) and ShopPrices (the price of a shop tool such as a level-up
// skip, rising with each use).
namespace Assets.Scripts.Inputs
{
    public static class GameInput
    {
        public static bool PausePressed() =>
            UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape) || Rewired.ReInput.players.GetPlayer(0).GetButton("Pause");
    }
}

namespace Assets.Scripts.Menu.Shop
{
    public static class ShopPrices
    {
        public const int ToolBasePrice = 25;

        public static int ToolPrice(int timesUsed) => ToolBasePrice * (Math.Max(0, timesUsed) + 1);
    }
}
