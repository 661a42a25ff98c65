// Stand-in for UnityEngine's Camera, Light, Animator and Animation: plain components that keep their settings; nothing is rendered or animated (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public float depth { get; set; }
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public RenderTexture targetTexture { get; set; }
    public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
    public float aspect { get => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set { } }

    // The first enabled camera tagged MainCamera in an active object.
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    public static Camera current => null;
    public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
    public static int allCamerasCount => allCameras.Length;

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
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var v = WorldToViewportPoint(position);
        return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
    }
    public Vector3 ViewportToWorldPoint(Vector3 position)
    {
        float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        var local = orthographic
            ? new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, position.z)
            : new Vector3((position.x - 0.5f) * 2f * position.z * t * aspect, (position.y - 0.5f) * 2f * position.z * t, position.z);
        return transform.position + transform.rotation * local;
    }
    public Vector3 ScreenToWorldPoint(Vector3 position) =>
        ViewportToWorldPoint(new Vector3(position.x / Math.Max(1, pixelWidth), position.y / Math.Max(1, pixelHeight), position.z));

    // Plain: nothing is drawn.
    public void Render() { }
}

public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public LightShadows shadows { get; set; }
    public int cullingMask { get; set; } = -1;
}

public class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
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
    public float defaultFloat;
    public int defaultInt;
    public bool defaultBool;
    public int nameHash => Animator.StringToHash(name);
}

public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

// Keeps parameter values; Update moves nothing (no animation is evaluated here).
public class Animator : Behaviour
{
    readonly Dictionary<string, object> values = new(StringComparer.Ordinal);

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public bool keepAnimatorStateOnDisable { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }
    public bool isInitialized => true;
    public int layerCount => 1;

    // The parameters set so far (the controller's own list is not modelled).
    public AnimatorControllerParameter[] parameters => values.Select(kv => new AnimatorControllerParameter
    {
        name = kv.Key,
        type = kv.Value switch { float => AnimatorControllerParameterType.Float, int => AnimatorControllerParameterType.Int, _ => AnimatorControllerParameterType.Bool },
    }).ToArray();
    public int parameterCount => values.Count;

    public static int StringToHash(string name) => name == null ? 0 : name.Aggregate(17, (h, c) => unchecked(h * 31 + c));

    public void SetInteger(string name, int value) => values[name] = value;
    public int GetInteger(string name) => values.TryGetValue(name, out var v) && v is int i ? i : 0;
    public void SetFloat(string name, float value) => values[name] = value;
    public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public void SetBool(string name, bool value) => values[name] = value;
    public bool GetBool(string name) => values.TryGetValue(name, out var v) && v is bool b && b;
    public void SetTrigger(string name) => values[name] = true;
    public void ResetTrigger(string name) => values[name] = false;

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
    public bool playAutomatically { get; set; } = true;
    public bool isPlaying => false;

    public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    public void AddClip(AnimationClip clip, string newName) => states.Add(new AnimationState { name = newName, clip = clip });
    public int GetClipCount() => states.Count;
    public bool Play() => false;
    public bool Play(string animation) => false;
    public void Stop() { }
    public IEnumerator GetEnumerator() => states.GetEnumerator();
}
