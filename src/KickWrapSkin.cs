/*
 * Binds a wrap mesh to two transforms, the wrap itself and a separate ankle anchor. Mesh parts
 * weighted to the anchor follow the foot, while the rest follows the calibrated wrap placement.
 */
using UnityEngine;

namespace MixKickingFightingStyle;

public sealed class KickWrapSkin : MonoBehaviour
{
    public static KickWrapSkin Attach(GameObject wrap)
    {
        KickWrapSkin attachment = wrap.AddComponent<KickWrapSkin>();
        // The anchor is a new root-level object, not a child of the wrap, so it has to be
        // destroyed separately.
        attachment._foot = new GameObject(wrap.name + "_AnkleAnchor").transform;
        attachment._skins = wrap.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (SkinnedMeshRenderer skin in attachment._skins)
        {
            // For every skinned renderer, including inactive ones, bone 0 is the wrap and bone 1
            // is the anchor.
            skin.bones = new[] { wrap.transform, attachment._foot };
            skin.rootBone = wrap.transform;
        }
        return attachment;
    }

    public void UpdatePose(Transform foot, Transform knee, FootCalibration c)
    {
        BootAttachment.PlaceCalibratedWrap(transform, foot, knee, c);
        Vector3 wrapScale = transform.localScale;
        // Mirroring flips only x, and the anchor copies the mirrored scale.
        if (c.MirrorBoot) wrapScale.x = -wrapScale.x;
        transform.localScale = wrapScale;
        Quaternion anchorRotation = c.WrapFollowsShin
            ? Quaternion.LookRotation(
                foot.TransformDirection(c.LocalWrapFootForward),
                foot.TransformDirection(c.LocalWrapFootUp))
            : transform.rotation;
        _foot.SetPositionAndRotation(foot.position, anchorRotation);
        _foot.localScale = wrapScale;
        // The bounds are a box centred on the foot, at least 0.95 per side. A scale of (1,1,1) has
        // a magnitude of about 1.732, which gives about 1.65.
        Vector3 visibleSize = Vector3.one * Mathf.Max(0.95f, 0.95f * wrapScale.magnitude);
        Bounds visible = new(foot.position, visibleSize);
        foreach (SkinnedMeshRenderer skin in _skins) skin.bounds = visible;
    }

    private void OnDestroy()
    {
        if (_foot)
        {
            // Destroy works only in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(_foot.gameObject);
            else DestroyImmediate(_foot.gameObject);
        }
    }

    private Transform _foot;
    private SkinnedMeshRenderer[] _skins;
}
