/*
 * Swaps a card render camera's main and emission snapshot textures for per-instance copies and
 * later puts the originals back. Bind copies both textures, points the render camera's fields and
 * any child camera (inactive ones included) that targeted an original at the matching copy, and
 * records each copy with its original. Release then scans every loaded camera, not only bound
 * ones, and clears any that still targets a copy. It restores the recorded fields the same way and
 * finally releases and destroys every copy. All three methods share the copy-to-original map, so
 * Bind must come before Release.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DiskCardGame.Patches;

/// <summary>
/// Replaces render-card snapshot targets with per-scene copies and restores the originals
/// when the scene is released.
/// </summary>
internal sealed class SceneSnapshotTextures
{
    /// <summary>
    /// Keys are the copies Bind made and Release destroys. The values are the textures they
    /// replaced, which can themselves be copies if a render camera is bound twice.
    /// </summary>
    private readonly Dictionary<RenderTexture, RenderTexture> originals = new();
    /// <summary>
    /// Only cameras whose target Bind changed get an original back in Release; other cameras still
    /// pointing at a copy are set to null.
    /// </summary>
    private readonly HashSet<Camera> boundCameras = new();
    private readonly List<CardRenderCamera> renderCameras = new();

    internal void Bind(CardRenderCamera renderCamera)
    {
        RenderTexture original = renderCamera.snapshotRenderTexture;
        RenderTexture originalEmission = renderCamera.snapshotEmissionRenderTexture;
        // The copy takes the source texture's size and format settings, so the cameras render the
        // same layout into it.
        RenderTexture replacement = new RenderTexture(original)
        {
            name = renderCamera.name + " (3DRenderer main snapshot)"
        };
        RenderTexture emissionReplacement = new RenderTexture(originalEmission)
        {
            name = renderCamera.name + " (3DRenderer emission snapshot)"
        };
        originals.Add(replacement, original);
        originals.Add(emissionReplacement, originalEmission);
        // Passing true includes inactive child cameras, so cameras enabled later are retargeted
        // too.
        foreach (Camera camera in renderCamera.GetComponentsInChildren<Camera>(true))
        {
            RenderTexture target = camera.targetTexture;
            if (target == original)
            {
                camera.targetTexture = replacement;
            }
            else if (target == originalEmission)
            {
                camera.targetTexture = emissionReplacement;
            }
            else
            {
                // A camera targeting neither original is left alone and not recorded.
                continue;
            }
            boundCameras.Add(camera);
        }
        renderCamera.snapshotRenderTexture = replacement;
        renderCamera.snapshotEmissionRenderTexture = emissionReplacement;
        renderCameras.Add(renderCamera);
    }

    internal void Release(Scene scene, ManualLogSource logger)
    {
        int detachedCameraTargets = 0;
        // Find direct references to these objects rather than matching names.
        foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
        {
            // FindObjectsOfTypeAll also returns inactive cameras, so a camera outside the bound
            // set that picked up a copy is still found.
            RenderTexture target = camera.targetTexture;
            // The null check comes first because a Dictionary lookup with a null key throws.
            if (target != null && originals.TryGetValue(target, out RenderTexture original))
            {
                logger.LogDebug(
                    $"Detaching '{target.name}' from camera '{camera.name}' (ID {camera.GetInstanceID()}, "
                    + $"scene '{camera.gameObject.scene.name}') while unloading '{scene.name}'.");
                // Restore the original texture for a bound camera (otherwise it would stay null
                // and render into the default framebuffer), unless that original is itself one
                // of the replacements being destroyed.
                camera.targetTexture = boundCameras.Contains(camera)
                    ? AvailableOriginal(original) : null;
                detachedCameraTargets++;
            }
        }
        foreach (CardRenderCamera renderCamera in renderCameras)
        {
            // Skips render cameras already destroyed, since Unity's null comparison reports them
            // as null.
            if (renderCamera != null)
            {
                renderCamera.snapshotRenderTexture = RestoreReference(
                    renderCamera.snapshotRenderTexture);
                renderCamera.snapshotEmissionRenderTexture = RestoreReference(
                    renderCamera.snapshotEmissionRenderTexture);
            }
        }

        logger.LogDebug(
            $"Releasing {originals.Count} snapshot textures for '{scene.name}' after detaching "
            + $"{detachedCameraTargets} camera targets.");
        // Destruction comes last, after every camera and render-camera field has been moved off
        // the copies.
        foreach (RenderTexture rt in originals.Keys)
        {
            if (rt != null)
            {
                rt.Release();
                Object.Destroy(rt);
            }
        }
    }

    /// <summary>
    /// Maps a copy back to its usable original. Any other texture, null included, passes through
    /// unchanged.
    /// </summary>
    private RenderTexture RestoreReference(RenderTexture texture)
    {
        return texture != null && originals.TryGetValue(texture, out RenderTexture original)
            ? AvailableOriginal(original) : texture;
    }

    /// <summary>
    /// Example: binding twice turns A into copy B, then B into copy C, giving {B:A, C:B}. For C the
    /// original B is itself a key being destroyed, so null is returned; for B, A is returned.
    /// </summary>
    private RenderTexture AvailableOriginal(RenderTexture original)
    {
        return original != null && !originals.ContainsKey(original) ? original : null;
    }
}
