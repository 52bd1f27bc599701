// Stand-in for the game's StartMenuManager: the start menu; its start button goes on to the zone map.
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public class StartMenuManager : MonoBehaviour
    {
        public Button startButton;

        void Start() { if (startButton != null) startButton.onClick.AddListener(new UnityAction(StartGame)); }

        public void StartGame() { SceneManager.LoadScene("Overworld"); }
    }
}
