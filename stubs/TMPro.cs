// Stand-in for TMPro (TextMesh Pro): a text component that brings its MeshRenderer and material.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }

    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TextMeshPro : Component
    {
        public string text { get; set; }
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
        public Material fontMaterial { get; private set; }

        internal override void OnAdded()
        {
            fontMaterial = new Material();
            gameObject.AddComponent<MeshRenderer>();
        }
    }
}
