// Stand-in for the game's weather: rain effects, weather enclosures and their registry.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppScheduleOne.Weather
{
    public class RainController : MonoBehaviour
    {
        public Il2CppReferenceArray<GameObject> particleEffects { get; set; }
        public Il2CppReferenceArray<GameObject> visualEffects { get; set; }
    }

    public class EnvironmentManager : DevUtilities.NetworkSingleton<EnvironmentManager>
    {
        public Il2CppSystem.Collections.Generic.List<Core.Weather.WeatherEnclosure> _weatherEnclosures { get; set; }
            = new Il2CppSystem.Collections.Generic.List<Core.Weather.WeatherEnclosure>();
    }
}

namespace Il2CppScheduleOne.Core.Weather
{
    // A sheltered volume made of box strips; inside it, no rain.
    public class WeatherEnclosure : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<BasicEnclosure> _enclosures { get; set; }
        public float _stereoPanLimit { get; set; }
        public float _blendChangeSpeed { get; set; }

        public bool Contains(Vector3 world)
        {
            if (_enclosures == null) return false;
            foreach (var e in _enclosures)
                if (e != null && e.Contains(world)) return true;
            return false;
        }
    }

    public class BasicEnclosure : MonoBehaviour
    {
        public LayerMask _collisionLayers { get; set; }
        public float _backRadius { get; set; }
        public float _frontRadius { get; set; }
        public Vector3 _center { get; set; }
        public Vector3 _size { get; set; }
        public bool _isBlendZone { get; set; }

        public bool Contains(Vector3 world)
        {
            var p = transform.InverseTransformPoint(world) - _center;
            return Mathf.Abs(p.x) <= _size.x / 2f && Mathf.Abs(p.y) <= _size.y / 2f && Mathf.Abs(p.z) <= _size.z / 2f;
        }
    }

    public static class EnvironmentHandler
    {
        public static readonly List<WeatherEnclosure> Enclosures = new List<WeatherEnclosure>();

        public static void RegisterEnclosure(WeatherEnclosure enclosure)
        {
            Enclosures.RemoveAll(e => e == null);
            if (enclosure != null && !Enclosures.Contains(enclosure)) Enclosures.Add(enclosure);
        }
    }
}
