/*
 * Rigs a boot prefab's skinned meshes to three transforms, the boot itself plus an upper and a toe
 * anchor, and repositions those anchors on each UpdateUpper call. Attach binds the bones and
 * removes placeholder markers. UpdateUpper places the upper anchor along the shin or on the boot,
 * places the toe on the rig's toe bone or at a fixed offset, and sets wide fixed bounds. OnDestroy
 * removes the anchors.
 */
using UnityEngine;

namespace MixKickingFightingStyle;

public sealed class KickBootSkin : MonoBehaviour
{
    private Transform _upper;
    private Transform _toe;
    private SkinnedMeshRenderer[] _renderers;
    public static KickBootSkin Attach(GameObject boot)
    {
        KickBootSkin skin = boot.AddComponent<KickBootSkin>();
        // The anchors are new root objects, not children of the boot, so OnDestroy removes them
        // separately.
        skin._upper = new GameObject(boot.name + "_UpperAnchor").transform;
        skin._toe = new GameObject(boot.name + "_ToeAnchor").transform;
        skin._renderers = boot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Bone slots 0, 1 and 2 are the boot, the upper anchor and the toe anchor, in that order,
        // for every renderer.
        Transform[] bones = { boot.transform, skin._upper, skin._toe };
        foreach (SkinnedMeshRenderer renderer in skin._renderers)
        {
            renderer.bones = bones;
            renderer.rootBone = boot.transform;
        }
        foreach (string markerName in new[] { "MKS_UpperPlaceholder", "MKS_ToePlaceholder" })
        {
            Transform marker = boot.transform.Find(markerName);
            if (marker)
            {
                // Destroy is deferred and meant for play mode; outside play mode DestroyImmediate
                // is used.
                if (Application.isPlaying)
                {
                    Destroy(marker.gameObject);
                }
                else
                {
                    DestroyImmediate(marker.gameObject);
                }
            }
        }
        return skin;
    }
    public void UpdateUpper(Transform foot, Transform knee, FootCalibration calibration, Transform toes = null)
    {
        if (!_upper)
        {
            return;
        }
        if (calibration.WrapFollowsShin)
        {
            BootAttachment.PlaceCalibratedWrap(_upper, foot, knee, calibration);
            Vector3 wrapScale = calibration.Scale;
            // A mirrored boot negates the x scale, so a Scale of (1, 1, 1) becomes (-1, 1, 1).
            if (calibration.MirrorBoot)
            {
                wrapScale.x = -wrapScale.x;
            }
            _upper.localScale = wrapScale;
        }
        else
        {
            _upper.SetPositionAndRotation(transform.position, transform.rotation);
        }
        if (!calibration.WrapFollowsShin)
        {
            _upper.localScale = transform.localScale;
        }
        Vector3 scale = calibration.Scale;
        if (calibration.MirrorBoot)
        {
            scale.x = -scale.x;
        }
        if (calibration.ToeFollowsRig && toes)
        {
            _toe.SetPositionAndRotation(
                toes.position + toes.TransformDirection(calibration.LocalToeOffset),
                Quaternion.LookRotation(
                    toes.TransformDirection(calibration.LocalToeForward),
                    toes.TransformDirection(calibration.LocalToeUp)));
        }
        else
        {
            // Without a toe bone, the toe sits 0.15 below and 0.16 ahead of the boot origin in
            // boot space.
            _toe.SetPositionAndRotation(
                transform.TransformPoint(new Vector3(0f, -0.15f, 0.16f)),
                transform.rotation);
        }
        _toe.localScale = scale;
        // Fixed generous bounds avoid work.
        float radius = 0.95f * Mathf.Max(
            calibration.Scale.x,
            calibration.Scale.y,
            calibration.Scale.z);
        Bounds bounds = new(foot.position, Vector3.one * radius * 2f);
        foreach (SkinnedMeshRenderer renderer in _renderers)
        {
            renderer.bounds = bounds;
        }
    }
    private void OnDestroy()
    {
        foreach (Transform anchor in new[] { _upper, _toe })
        {
            if (!anchor)
            {
                continue;
            }
            if (Application.isPlaying)
            {
                Destroy(anchor.gameObject);
            }
            else
            {
                DestroyImmediate(anchor.gameObject);
            }
        }
    }
}
