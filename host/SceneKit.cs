// The start (does Unity's part): small helpers the scene builders use to lay out objects the way a
// scene file would hold them (names, transforms, components, serialized fields, blank art).
using System;
using System.Reflection;
using UnityEngine;

public static class SceneKit
{
    const BindingFlags k_Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A new child of parent (or a root when parent is null) at a local position.</summary>
    public static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        go.transform.localPosition = localPosition;
        return go;
    }

    public static GameObject Child(Transform parent, string name)
    {
        return Child(parent, name, Vector3.zero);
    }

    /// <summary>A new child carrying a RectTransform, as UI objects are made.</summary>
    public static GameObject UiChild(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    /// <summary>Sets a serialized field (private [SerializeField] included) declared on the type or a base type.</summary>
    public static void SetField(object target, string field, object value)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo info = t.GetField(field, k_Members | BindingFlags.DeclaredOnly);
            if (info != null && (value == null || info.FieldType.IsInstanceOfType(value)))
            {
                info.SetValue(target, value);
                return;
            }
        }
        throw new MissingFieldException(target.GetType().FullName, field);
    }

    /// <summary>A blank material standing in for the missing art.</summary>
    public static Material Placeholder(string name)
    {
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        material.name = name;
        return material;
    }

    /// <summary>A blank mesh of the given name (the art is not part of the project).</summary>
    public static Mesh BlankMesh(string name)
    {
        var mesh = new Mesh();
        mesh.name = name;
        return mesh;
    }

    /// <summary>MeshFilter + MeshRenderer with blank placeholders.</summary>
    public static MeshRenderer Visual(GameObject go, string mesh, string material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BlankMesh(mesh);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Placeholder(material);
        return renderer;
    }

    /// <summary>A solid box (wall, floor, post) centred at a world position, size in metres.</summary>
    public static BoxCollider Block(Transform parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Child(parent, name);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        Visual(go, "Cube", name + " Material");
        return box;
    }

    /// <summary>
    /// A live copy of a template built inside a PrefabScope: the copy gets its Awake/OnEnable with
    /// every field already set, as a loaded scene object does, and keeps the template's name.
    /// </summary>
    public static GameObject Place(GameObject template)
    {
        GameObject live = UnityEngine.Object.Instantiate(template);
        live.name = template.name;
        return live;
    }
}
