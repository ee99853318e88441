// Stand-in for the game (Assembly-CSharp): the TextMeshPro text components its displayers use.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : MonoBehaviour
    {
        [SerializeField]
        protected string m_text = string.Empty;

        public string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }

        // The stand-in draws no mesh: the text is the whole state.
        public void ForceMeshUpdate() { }
    }

    // 3D text drawn by the MeshRenderer on its object.
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
    }
}
