/*
 * Fits a boot mesh and a shin wrap to a character's foot and knee bones. Calibrate takes the foot,
 * knee and optional toe transforms from skinned mesh bind poses, or from the avatar's rest
 * skeleton when either bind pose is missing. From these it derives a FootCalibration whose
 * directions are stored in bone-local space. Place and PlaceCalibratedWrap later rebuild world
 * positions from the live bones, so the visuals follow animation. The two native player avatars
 * take their own branch: it aligns to the character's facing, limits boot width by the gap to the
 * other foot, and records a toe target.
 */
using UnityEngine;

namespace MixKickingFightingStyle
{
    public static class BootAttachment
    {
        /// <summary>
        /// Calibrate stretches the boot so that SoleDepth plus ShaftTop spans the depth it needs.
        /// ToeBallReference is the horizontal foot-to-toe distance that gives a width proportion of
        /// 1.
        /// </summary>
        const float SoleDepth = 0.1565f, ShaftTop = 0.260f, ToeBallReference = 0.16f;

        /// <summary>
        /// Only the two listed avatar names count, compared without regard to case.
        /// </summary>
        public static bool IsNativeViking(Animator animator)
        {
            if (!animator || !animator.avatar) return false;
            string avatar = animator.avatar.name;
            return string.Equals(avatar, "player_maleAvatar", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(avatar, "player_femAvatar", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first skin that lists the bone and has a bind pose for it wins. Its local-to-world
        /// matrix times the inverse bind pose gives the bone's world matrix at bind time.
        /// </summary>
        static bool BindMatrix(SkinnedMeshRenderer[] skins, Transform bone, out Matrix4x4 result, out SkinnedMeshRenderer owner)
        {
            foreach (var skin in skins)
            {
                if (!skin || !skin.sharedMesh) continue;
                var bones = skin.bones;
                int index = System.Array.IndexOf(bones, bone);
                if (index < 0) continue;
                var bind = skin.sharedMesh.bindposes;
                if (index >= bind.Length) continue;
                result = skin.transform.localToWorldMatrix * bind[index].inverse;
                owner = skin;
                return true;
            }
            result = Matrix4x4.identity;
            owner = null;
            return false;
        }

        /// <summary>
        /// Walks up the parents to the animator root and fails if the bone is not under it. It then
        /// multiplies rest-pose transforms from the root down and fails if any bone name is missing
        /// from the skeleton.
        /// </summary>
        static bool RestMatrix(Animator animator, Transform bone, System.Collections.Generic.Dictionary<string, SkeletonBone> skeleton, out Matrix4x4 result)
        {
            var chain = new System.Collections.Generic.List<Transform>();
            var current = bone;
            while (current && current != animator.transform) { chain.Add(current); current = current.parent; }
            // The loop reached null without finding the root, so the bone belongs to another
            // hierarchy.
            if (current != animator.transform) { result = Matrix4x4.identity; return false; }
            result = animator.transform.localToWorldMatrix;
            for (int i = chain.Count - 1; i >= 0; --i)
            {
                if (!skeleton.TryGetValue(chain[i].name, out var restBone)) return false;
                result *= Matrix4x4.TRS(restBone.position, restBone.rotation, restBone.scale);
            }
            return true;
        }

        public static bool Calibrate(Animator animator, Transform reference, Transform foot, Transform knee, Transform toes,
            SkinnedMeshRenderer[] skins, out FootCalibration calibration)
        {
            calibration = default;
            if (!animator || !reference || !foot || !knee) return false;
            // Bind poses are used only when both foot and knee are found. Otherwise all three
            // bones come from the rest skeleton, so the sources are never mixed.
            bool hasFoot = BindMatrix(skins, foot, out Matrix4x4 footMatrix, out SkinnedMeshRenderer footSkin);
            bool hasKnee = BindMatrix(skins, knee, out Matrix4x4 kneeMatrix, out _);
            bool hasToes = false;
            Matrix4x4 toeMatrix = Matrix4x4.identity;
            if (hasFoot && hasKnee)
                hasToes = toes && BindMatrix(skins, toes, out toeMatrix, out _);
            else
            {
                var skeleton = new System.Collections.Generic.Dictionary<string, SkeletonBone>();
                foreach (var bone in animator.avatar.humanDescription.skeleton) skeleton[bone.name] = bone;
                if (!RestMatrix(animator, foot, skeleton, out footMatrix) || !RestMatrix(animator, knee, skeleton, out kneeMatrix)) return false;
                hasToes = toes && RestMatrix(animator, toes, skeleton, out toeMatrix);
            }
            Vector3 footCentre = footMatrix.GetColumn(3), kneeCentre = kneeMatrix.GetColumn(3);
            Vector3 up = reference.up.normalized;
            // Forward is the horizontal foot-to-toe direction when toes exist, and otherwise the
            // reference forward flattened onto the ground plane.
            Vector3 alignedForward = hasToes ? Vector3.ProjectOnPlane((Vector3)toeMatrix.GetColumn(3) - footCentre, up)
                : Vector3.ProjectOnPlane(reference.forward, up);
            float horizontal = alignedForward.magnitude;
            bool nativeMount = IsNativeViking(animator);
            // Native avatars always face along the animator. If the horizontal length is almost
            // zero, the reference forward is used unflattened.
            if (nativeMount) alignedForward = Vector3.ProjectOnPlane(animator.transform.forward, up);
            else if (horizontal < 0.00001f) alignedForward = reference.forward;
            alignedForward.Normalize();
            float shin = Vector3.Distance(footCentre, kneeCentre);
            // Shin lengths outside 0.03 to 2 are treated as a broken rig and calibration fails.
            if (shin < 0.03f || shin > 2f) return false;
            // This is the size relative to a 0.42 shin, so a 0.63 shin gives 1.5.
            float proportion = shin / 0.42f;
            // Width follows the toe reach but stays within 30 percent of the shin proportion. With
            // proportion 1 and a reach of 0.24, 0.24 / 0.16 = 1.5 is clamped to 1.3.
            float widthProportion = hasToes && horizontal > 0.00001f
                ? Mathf.Clamp(horizontal / ToeBallReference, 0.7f * proportion, 1.3f * proportion)
                : proportion;
            // The starting guess is the foot bone's height above the reference along up.
            float offset = Vector3.Dot(footCentre - reference.position, up);
            if (footSkin && footSkin.sharedMesh)
            {
                var bounds = footSkin.sharedMesh.bounds;
                float lowest = float.PositiveInfinity;
                // Checks all eight corners of the foot mesh bounds in world space and keeps the
                // lowest point along up.
                for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    lowest = Mathf.Min(lowest, Vector3.Dot(footSkin.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))), up));
                float measured = Vector3.Dot(footCentre, up) - lowest;
                // The measured ankle height replaces the guess only when it falls between 0.01 and
                // 0.25 times the proportion.
                if (measured >= 0.01f * proportion && measured <= 0.25f * proportion) offset = measured;
            }
            // Any height still outside that band falls back to 0.1 times the proportion.
            if (offset < 0.01f * proportion || offset > 0.25f * proportion) offset = 0.1f * proportion;
            // Stretches the boot so the sole and shaft cover the ankle height plus 55 percent of
            // the shin. An offset of 0.1 with a 0.42 shin gives (0.1 + 0.231) / 0.4165, about
            // 0.79.
            float depth = (offset + shin * 0.55f) / (SoleDepth + ShaftTop);
            if (nativeMount) depth = offset / SoleDepth;
            float width = widthProportion;
            if (nativeMount)
            {
                // The native width is capped by the planted distance to the other foot. At a
                // distance of 0.2 with proportion 1, the cap is 0.188 / 0.291, about 0.65, which
                // is below 0.69. The cap never drops below 0.01.
                width = 0.69f * proportion;
                var sibling = animator.GetBoneTransform(foot == animator.GetBoneTransform(HumanBodyBones.LeftFoot)
                    ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot);
                if (sibling && BindMatrix(skins, sibling, out Matrix4x4 siblingMatrix, out _))
                {
                    var toSibling = Vector3.ProjectOnPlane((Vector3)siblingMatrix.GetColumn(3) - footCentre, up);
                    float planted = toSibling.magnitude;
                    width = Mathf.Min(width, Mathf.Max(0.01f, (planted - 0.012f * proportion) / 0.291f));
                }
            }
            Vector3 toeOffset = Vector3.zero;
            if (nativeMount && hasToes)
            {
                // The target sits 0.15 times depth below and 0.16 times widthProportion ahead of
                // the foot centre, since the sideways term is zeroed. It is stored in the toe
                // bone's rotation frame.
                Vector3 targetToe = footCentre + Quaternion.LookRotation(alignedForward, up)
                    * Vector3.Scale(new Vector3(width, depth, widthProportion), new Vector3(0f, -0.15f, ToeBallReference));
                toeOffset = Quaternion.Inverse(toeMatrix.rotation) * (targetToe - (Vector3)toeMatrix.GetColumn(3));
            }
            // Directions are stored in bone-local space so they can be turned back into world
            // space from the animated bones.
            calibration = new FootCalibration
            {
                LocalForward = footMatrix.inverse.MultiplyVector(alignedForward).normalized,
                LocalUp = footMatrix.inverse.MultiplyVector(up).normalized,
                Scale = new Vector3(width, depth, widthProportion),
                WrapWidth = nativeMount ? widthProportion * 1.07f : widthProportion,
                LocalWrapForward = kneeMatrix.inverse.MultiplyVector(alignedForward).normalized,
                LocalWrapFootForward = footMatrix.inverse.MultiplyVector(
                    Quaternion.LookRotation(Vector3.ProjectOnPlane(alignedForward, kneeCentre - footCentre), kneeCentre - footCentre) * Vector3.forward).normalized,
                LocalWrapFootUp = footMatrix.inverse.MultiplyVector(kneeCentre - footCentre).normalized,
                WrapFollowsShin = nativeMount,
                MirrorBoot = foot == animator.GetBoneTransform(HumanBodyBones.RightFoot),
                ToeFollowsRig = nativeMount && hasToes,
                LocalToeForward = hasToes ? toeMatrix.inverse.MultiplyVector(alignedForward).normalized : Vector3.forward,
                LocalToeUp = hasToes ? toeMatrix.inverse.MultiplyVector(up).normalized : Vector3.up,
                LocalToeOffset = toeOffset,
                Offset = nativeMount ? Vector3.zero : new Vector3(0f, SoleDepth * depth - offset, 0.03f * proportion),
                Source = nativeMount ? "Valheim native ankle bind pose" : hasFoot && hasKnee ? "mesh bind pose" : "avatar rest skeleton"
            };
            return true;
        }

        /// <summary>
        /// A right-foot calibration flips the x scale, which mirrors one boot mesh for both feet.
        /// </summary>
        public static void Place(Transform visual, Transform foot, FootCalibration calibration)
        {
            Vector3 forward = foot.TransformDirection(calibration.LocalForward);
            Vector3 up = foot.TransformDirection(calibration.LocalUp);
            Quaternion rotation = Quaternion.LookRotation(forward, up);
            visual.SetPositionAndRotation(foot.position + rotation * calibration.Offset, rotation);
            Vector3 scale = calibration.Scale;
            if (calibration.MirrorBoot) scale.x = -scale.x;
            visual.localScale = scale;
        }

        public static void PlaceCalibratedWrap(Transform visual, Transform foot, Transform knee, FootCalibration calibration)
        {
            Vector3 forward = calibration.WrapFollowsShin ? knee.TransformDirection(calibration.LocalWrapForward)
                : foot.TransformDirection(calibration.LocalForward);
            PlaceWrap(visual, foot, knee, forward, calibration.WrapWidth);
        }

        /// <summary>
        /// A degenerate shin leaves the visual untouched. A forward parallel to the shin falls back
        /// to world forward and then world right. Height scales with the shin, so a 0.42 shin gives
        /// 0.85.
        /// </summary>
        public static void PlaceWrap(Transform visual, Transform foot, Transform knee, Vector3 forward, float width = 1f)
        {
            Vector3 axis = knee.position - foot.position;
            if (axis.sqrMagnitude < 0.000001f) return;
            Vector3 targetForward = Vector3.ProjectOnPlane(forward, axis);
            if (targetForward.sqrMagnitude < 0.000001f) targetForward = Vector3.ProjectOnPlane(Vector3.forward, axis);
            if (targetForward.sqrMagnitude < 0.000001f) targetForward = Vector3.ProjectOnPlane(Vector3.right, axis);
            visual.SetPositionAndRotation(foot.position, Quaternion.LookRotation(targetForward, axis));
            visual.localScale = new Vector3(width, axis.magnitude * 0.85f / 0.42f, width);
        }
    }
}
