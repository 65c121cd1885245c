using UnityEngine;
using UnityEngine.UI;

namespace PirateToken
{
    // The main menu's P-RANK TOKEN button, there only while the token is earned on the current
    // difficulty. A click uses the token up and takes the player straight into P-T.
    public class MenuButton : MonoBehaviour
    {
        void Start()
        {
            int d = Progress.Difficulty;
            if (!Progress.Earned(d)) return;
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var icon = Banner.Img(transform, "P-RANK TOKEN", new Vector2(-760f, -380f), new Vector2(160f, 160f),
                Art.ToSprite(Art.Token()), Color.white);
            icon.raycastTarget = true; // Img turns it off; the button needs it
            icon.gameObject.AddComponent<Button>().onClick.AddListener(Click);
            Banner.Txt(icon.transform, "Label", new Vector2(0f, -100f), "P-RANK TOKEN", 28f, Art.Gold, null);
            Plugin.Log.LogInfo("P-RANK TOKEN button shown (difficulty " + d + ").");
        }

        void Click()
        {
            int d = Progress.Difficulty;
            Progress.SetActivated(d);
            Plugin.Log.LogInfo("P-RANK TOKEN activated on difficulty " + d + ".");
            Plugin.StartPirateLevel();
        }
    }
}
