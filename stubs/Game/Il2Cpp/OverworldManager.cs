// Stand-in for the game's OverworldManager: the zone map; holds the chosen zone and starts a run in it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public class OverworldManager : MonoBehaviour
    {
        public static OverworldManager OM;
        public OverworldVehicleController Vehicle;
        public BiomeData currentZone;
        public Button goButton;

        void Awake() { OM = this; }
        void Start()
        {
            if (Vehicle == null) Vehicle = FindObjectOfType<OverworldVehicleController>();
            if (goButton != null) goButton.onClick.AddListener(new UnityAction(StartRun));
        }
        // Driving onto a zone's marker picks that zone.
        void Update()
        {
            if (Vehicle == null) return;
            foreach (var l in FindObjectsOfType<OverworldLevel>())
                if (l.biomeData != null && l.biomeData != currentZone && (l.transform.position - Vehicle.transform.position).magnitude <= 8f) l.Select();
        }
        void OnDestroy() { if (OM == this) OM = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRun()
        {
            SceneManager.LoadScene("MAIN SCENE");
        }
    }
}
