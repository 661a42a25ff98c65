using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsato.Storehouse;

// The vanilla armor stand's pose, captured from the game into armorstand_pose.json:
// {"schema": "storehouse-native-pose-capture/1", "scale": 1.0,
//  "bones": {"<path below Visual>": [12 numbers: a row-major 3x4 matrix in Visual's space], ...},
//  "joints": {"LeftArm": [x, y, z], ...: points in the Player Pose root's space}}.
internal sealed class VanillaPose
{
    public const string Schema = "storehouse-native-pose-capture/1";
    public readonly Dictionary<string, float[]> Bones = new(StringComparer.Ordinal);
    private readonly Dictionary<string, D3> joints = new(StringComparer.Ordinal);
    /// <summary>
    /// Root-space lengths to the model's; 1 when the capture does not say.
    /// </summary>
    public float Scale = 1f;
    /// <summary>
    /// The file's name, for the log.
    /// </summary>
    public string From;

    public bool Has(string joint) => joints.ContainsKey(joint);
    public D3 Point(string joint) => joints[joint];

    /// <summary>
    /// Null for a document of another schema; a matching one with a bone that is not 12 numbers,
    /// or a joint that is not 3, throws.
    /// </summary>
    public static VanillaPose Parse(string text, string fromName)
    {
        if (!(Json.Parse(text) is Dictionary<string, object> doc) || !(doc.TryGetValue("schema", out var s) && s as string == Schema)) return null;
        var pose = new VanillaPose { From = fromName, Scale = doc.TryGetValue("scale", out var sc) ? Convert.ToSingle(sc) : 1f };
        foreach (var kv in Json.Obj(doc, "bones") ?? new Dictionary<string, object>())
        {
            var m = ((List<object>)kv.Value).Select(x => Convert.ToSingle(x)).ToArray();
            pose.Bones[kv.Key] = m.Length == 12 ? m : throw new FormatException("bone " + kv.Key + " is not 12 numbers");
        }
        foreach (var kv in Json.Obj(doc, "joints") ?? new Dictionary<string, object>())
        {
            var p = ((List<object>)kv.Value).Select(x => Convert.ToDouble(x)).ToArray();
            pose.joints[kv.Key] = p.Length == 3 ? new D3(p[0], p[1], p[2]) : throw new FormatException("joint " + kv.Key + " is not 3 numbers");
        }
        return pose;
    }
}
