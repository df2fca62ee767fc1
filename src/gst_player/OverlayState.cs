/*
 * Plain struct with no behavior holding overlay values: recording flag, tracker position, camera
 * roll, pitch and field of view, aircraft attitude, position, battery and airspeed, target
 * position and camera mode.
 */
namespace PririTix.gst_player
{
    public struct OverlayState
    {
        public bool recording;
        public int trackerX;
        public int trackerY;
        public float roll;
        public float pitch;
        public float fov;

        public float uavRoll;
        public float uavPitch;
        public float uavYaw;
        public float uavLat;
        public float uavLon;
        public float uavAlt;
        public float uavDistanceToHome;
        public float uavBatVoltage;
        public float uavBatRemaining;
        public float uavAirspeed;

        public float targetLat;
        public float targetLon;
        public float targetAlt;

        public string cameraMode;
    }
}
