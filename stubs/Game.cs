// Stand-in for the game's own code (namespace YAPYAP), which is not rebuilt here: only the members
// the plugin reaches, doing nothing of the game's work.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace YAPYAP
{
    public class GameManager : MonoBehaviour
    {
        // Not inlined, so that the plugin's Harmony postfixes run on each call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvStartRound()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartGame()
        {
        }
    }

    public class PawnView : MonoBehaviour
    {
        public TextMeshProUGUI PlayerNameText;
    }
}
