using UnityEngine;

namespace DiskCardGame.Patches;

// Owns the cost sprites assigned through it and destroys each one, with its
// texture, once it is replaced or the renderer goes away.
internal sealed class CostSpriteOwner : MonoBehaviour
{
    private Sprite sprite;

    internal static void Assign(SpriteRenderer renderer, Sprite replacement)
    {
        var owner = renderer.GetComponent<CostSpriteOwner>();
        // An owner is added only when there is a sprite to own. Clearing an untracked renderer
        // needs none.
        if (replacement != null && owner == null) owner = renderer.gameObject.AddComponent<CostSpriteOwner>();
        renderer.sprite = replacement;
        if (owner != null) owner.Replace(replacement);
    }

    private void Replace(Sprite replacement)
    {
        // Reassigning the current sprite must not destroy it.
        if (sprite != null && sprite != replacement)
        {
            Object.Destroy(sprite.texture);
            Object.Destroy(sprite);
        }
        sprite = replacement;
    }

    private void OnDestroy() => Replace(null);
}
