/*
 * Holds one foot's calibration as plain public fields. The boot driver fills one per foot through
 * BootAttachment.Calibrate and passes it to each placement and skinning call.
 */
using UnityEngine;

namespace MixKickingFightingStyle
{
    /// <summary>
    /// As a struct it has value semantics, so a calibration filled through an out parameter
    /// replaces the driver's stored copy whole.
    /// </summary>
    public struct FootCalibration
    {
        public Vector3 LocalForward;
        public Vector3 LocalUp;
        public Vector3 Offset;
        public Vector3 Scale;
        public string Source;
        public float WrapWidth;
        public Vector3 LocalWrapForward;
        public Vector3 LocalWrapFootForward;
        public Vector3 LocalWrapFootUp;
        public bool WrapFollowsShin;
        public bool MirrorBoot;
        public bool ToeFollowsRig;
        public Vector3 LocalToeForward;
        public Vector3 LocalToeUp;
        public Vector3 LocalToeOffset;
    }
}
