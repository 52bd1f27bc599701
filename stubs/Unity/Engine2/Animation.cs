// Stand-in for UnityEngine's Animator, Animation, ParticleSystem, Light and LODGroup (engine): components with on/off state only.
namespace UnityEngine
{
    public class Animator : Behaviour { }

    public class Animation : Behaviour { }

    public class Light : Behaviour { }

    public class LODGroup : Component { }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = true;
        }
    }
}
