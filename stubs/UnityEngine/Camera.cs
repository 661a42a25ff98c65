// Stand-in for UnityEngine's Camera, Light, Animator and Animation: plain components that keep their settings; nothing is rendered or animated (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public float depth { get; set; }
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture { get; set; }
    public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
    /// <summary>
    /// The setter ignores its value, so aspect always follows the pixel size, unlike Unity, where a
    /// set aspect holds until ResetAspect is called.
    /// </summary>
    public float aspect { get => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set { } }

    // The first enabled camera tagged MainCamera in an active object.
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    public static Camera current => null;
    public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();

    // A simple pinhole projection: the camera looks down its local +z.
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        Vector3 p = transform.InverseTransformPoint(position);
        p = Vector3.Scale(p, transform.lossyScale);
        if (orthographic)
            return new Vector3(0.5f + p.x / (2f * orthographicSize * aspect), 0.5f + p.y / (2f * orthographicSize), p.z);
        float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float z = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
        return new Vector3(0.5f + p.x / (2f * z * t * aspect), 0.5f + p.y / (2f * z * t), p.z);
    }

    // Plain: nothing is drawn.
    public void Render() { }
}

public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public int cullingMask { get; set; } = -1;
}

public class RuntimeAnimatorController : Object
{
}

public class AnimationClip : Object
{
    public float length { get; set; }
}

public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

public class AnimatorControllerParameter
{
    public string name;
    public AnimatorControllerParameterType type;
}

// Keeps parameter values; Update moves nothing (no animation is evaluated here).
public class Animator : Behaviour
{
    readonly Dictionary<string, object> values = new(StringComparer.Ordinal);

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public float speed { get; set; } = 1f;
    /// <summary>
    /// Fixed at one layer in this stub, where Unity reports the layer count of the assigned
    /// controller.
    /// </summary>
    public int layerCount => 1;

    // The parameters set so far (the controller's own list is not modelled).
    public AnimatorControllerParameter[] parameters => values.Select(kv => new AnimatorControllerParameter
    {
        name = kv.Key,
        type = kv.Value switch { float => AnimatorControllerParameterType.Float, int => AnimatorControllerParameterType.Int, _ => AnimatorControllerParameterType.Bool },
    }).ToArray();

    public void SetInteger(string name, int value) => values[name] = value;
    public int GetInteger(string name) => values.TryGetValue(name, out var v) && v is int i ? i : 0;
    public void SetFloat(string name, float value) => values[name] = value;
    public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public bool GetBool(string name) => values.TryGetValue(name, out var v) && v is bool b && b;

    public void Update(float deltaTime) { }
    public void Rebind() { }
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) { }
}

public class AnimationState
{
    public string name;
    public AnimationClip clip;
    public bool enabled;
    public float weight, speed = 1f, time;
}

public class Animation : Behaviour, IEnumerable
{
    readonly List<AnimationState> states = new();
    public AnimationClip clip { get; set; }
    public bool isPlaying => false;

    public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    /// <summary>
    /// Play always returns false and starts nothing in this stub, unlike Unity, which plays the
    /// clip and returns true when it is found; isPlaying likewise stays false.
    /// </summary>
    public bool Play() => false;
    public bool Play(string animation) => false;
    public void Stop() { }
    public IEnumerator GetEnumerator() => states.GetEnumerator();
}
