/*
 * Finds security-camera props near the player, tracks them with map blips, and turns crimes they
 * see into wanted-level reports. Each Process call rescans for camera props at most every 1.5 s,
 * prunes cameras whose props are gone, and tests each tracked camera's view cone against the
 * player or against peds the player killed. A sighting queues a delayed event that reports the
 * crime through the REPORT_CRIME native, unless the camera was damaged by the player first, and
 * sets CrimeDetector.StopCrimeSuppressionByCamera around the report. The live camera set is static
 * and shared by all instances and the static helpers, while destroyed cameras are kept per
 * instance so rescans cannot add them again.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static System.Runtime.CompilerServices.RuntimeHelpers;

public class SecurityCameras
{
    private PeriodicExecutor cameraCleaner;

    private Player player;
    /// <summary>
    /// Cameras already destroyed by this instance; ScanForCameras checks their positions so the
    /// same prop is not picked up again while it still exists.
    /// </summary>
    private HashSet<SecurityCamera> destroyedCameras = new HashSet<SecurityCamera>();


    private int scanInterval = 1500; //ms
    private int lastScanTime = 0;
    /// <summary>
    /// Static and shared by AreAnyCamerasNearPlayer and IsInCamerasFOV; the constructor reads the
    /// config value again when an instance is created.
    /// </summary>
    private static float visionDistance = Config.SecurityCameras.DetectionDistance;

    /// <summary>
    /// While true, Process starts no new camera report, though blips and destruction are still
    /// handled.
    /// </summary>
    public static bool Suppress = false;
    /// <summary>
    /// Same time source as lastScanTime: Environment.TickCount milliseconds.
    /// </summary>
    private int crimeDetectionTime = -1;

    /// <summary>
    /// Set 5 s after a report if the wanted level is still zero, and cleared in Process once the
    /// player has any wanted level; while set, the camera loop stops before checking any camera.
    /// </summary>
    public bool NeverWantedActive = false;

    /// <summary>
    /// Crime currently being reported; a new sighting must rank higher than this, so a lesser or
    /// equal crime is ignored until the delayed event resets it to None.
    /// </summary>
    private CrimeKind CurrentlyReportedCrime = CrimeKind.None;

    private static HashSet<SecurityCamera> cameras = new HashSet<SecurityCamera>();

    /// <summary>
    /// Model strings compared with Prop.Model.ToString() in ScanForCameras; the format must match
    /// that output exactly.
    /// </summary>
    private HashSet<string> cctvModelHashes = new HashSet<string>
    {
        "0x4DE126A4",
        "0xF5AD127C",
        "0xBEB71A3D",
        "0x7C37905E",
        "0xA113C6C",
        "0x72628199",
        "0x8FA9BC27",
        "0x1140AC51",
        "0xB67CFFA2",
        "0xC60F5AC3",
        "0xEAE30118",
        "0x56605A21",
        "0x20B56CBC",
        "0xC3F4FCDB",
        "0xEBCF6F88",
        "0x922F1950",
        "0xBAE4A210"
    };

    /// <summary>
    /// Degrees added to a prop's heading by SecurityCamera.GetAdjustedHeading; models not listed
    /// get no adjustment.
    /// </summary>
    public static Dictionary<string, float> HeadingAdjustments = new Dictionary<string, float>
    {
        { "0xEBCF6F88", 90f },
        { "0x7C37905E", -90f },
        { "0xB67CFFA2", 0 },
        { "0x4DE126A4", 0 },
        { "0x20B56CBC", 30f },
        { "0xEAE30118", -30f},
        { "0xBAE4A210", 30f },
        { "0x56605A21", -40f }
    };
    

    public SecurityCameras()
    {
        player = Game.Player;
        // Pruning runs on its own 5000 ms interval, driven by cameraCleaner.Update in Process,
        // separate from the 1500 ms scan.
        cameraCleaner = new PeriodicExecutor(CleanNonExistingCameras, 5000);

        visionDistance = Config.SecurityCameras.DetectionDistance;

    }


    private void CleanNonExistingCameras()
    {
        // Matches are collected into a list first because removing from a HashSet while
        // enumerating it throws.
        var nonExistingCameras = cameras.Where(camera => !camera.CameraProp.Exists()).ToList();
        foreach (var camera in nonExistingCameras)
        {
            cameras.Remove(camera);
        }
        

        var nonExistingDestroyedCameras = destroyedCameras.Where(camera => !camera.CameraProp.Exists()).ToList();
        foreach (var camera in nonExistingDestroyedCameras)
        {
            destroyedCameras.Remove(camera);
        }

    }

    /// <summary>
    /// Static, so it checks the shared camera set by distance alone, with no view-cone or
    /// line-of-sight test.
    /// </summary>
    public static bool AreAnyCamerasNearPlayer()
    {
        foreach (var camera in cameras)
        {
            if (Vector3.Distance(Game.Player.Character.Position, camera.Position) <= visionDistance)
            {
                return true;
            }
        }
        return false;
    }

    public void DestroyAllCameras()
    {
        // A copy is iterated so entries can be removed from cameras inside the loop.
        var camerasToRemove = cameras.ToHashSet();

        foreach (var camera in camerasToRemove)
        {

            camera.DestroyCamera();
            destroyedCameras.Add(camera);

            cameras.Remove(camera);
        }

    }
    public void Process()
    {

        
        int currentTime = Environment.TickCount;

        // Throttles scanning: with lastScanTime 1000, the scan runs on the first call after
        // TickCount passes 2500.
        if (currentTime > lastScanTime + scanInterval)
        {
            ScanForCameras();
            lastScanTime = currentTime;
        }

        cameraCleaner.Update();

        // The flag is overwritten every call, so any true value set by a delayed report lasts only
        // until the next Process call.
        CrimeDetector.StopCrimeSuppressionByCamera = NeverWantedActive;

        if (Game.Player.WantedLevel > 0 && NeverWantedActive)
        {
            NeverWantedActive = false;
        }

        var currentCrime = CrimeDetector.CurrentPlayerCrime;
        // A report starts only when there is a crime, no wanted level yet, the crime outranks the
        // one in progress, and Suppress is off.
        if ((currentCrime != CrimeKind.None) && (Game.Player.WantedLevel == 0) && (currentCrime > CurrentlyReportedCrime) && Suppress == false)
        {
            foreach (var camera in cameras)
            {
                if (NeverWantedActive)
                    break;

                if (IsInCamerasFOV(camera, Game.Player.Character))
                {
                    camera.CameraBlip.FlashInterval = 500;
                    // The blip flashes for the whole report delay; with CrimeReportSeconds 5 that
                    // is 5000 ms at a 500 ms interval.
                    camera.CameraBlip.FlashTimeLeft = Config.SecurityCameras.CrimeReportSeconds * 1000;


                    DebugService.Log($"\nSecurity camera detected you {CrimeDetector.humanCrimeNames[currentCrime]}! | {Config.SecurityCameras.CrimeReportSeconds}");
                    if (!Config.General.DisableNotifications) Screen.ShowHelpText($"Security camera detected you {CrimeDetector.humanCrimeNames[currentCrime]}!", 3000);
                    this.CurrentlyReportedCrime = currentCrime;

                    // The lambda captures camera and currentCrime, so the later check and report
                    // use this sighting's values even if the loop has moved on.
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(Config.SecurityCameras.CrimeReportSeconds * 1000, () =>
                    {

                        CurrentlyReportedCrime = CrimeKind.None;
                        // Damaging the camera during the delay cancels the report when
                        // CanStopReport is enabled.
                        if (Config.SecurityCameras.CanStopReport == true && camera.CameraProp.HasBeenDamagedBy(Game.Player.Character))
                        {
                            CrimeDetector.StopCrimeSuppressionByCamera = false;
                            return;
                        }
                        else
                        {
                            CrimeDetector.StopCrimeSuppressionByCamera = true;
                        }

                        // REPORT_CRIME is called 50 times in a row, with the suppression flag set
                        // before each call.
                        for (int i = 0; i < 50; i++)
                        {
                            CrimeDetector.StopCrimeSuppressionByCamera = true;
                            DebugService.Log($"[CCTV] Invoking REPORT_CRIME: {currentCrime}");

                            SafeNative.Call(Hash.REPORT_CRIME, Game.Player, (int)currentCrime, 1);
                        }
                        // If 5 s later the player still has no wanted level, the reports had no
                        // effect, so NeverWantedActive stops further reporting until the player is
                        // wanted again.
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(5000, () =>
                        {
                            if (Game.Player.WantedLevel == 0)
                            {
                                NeverWantedActive = true;
                                Screen.ShowHelpText($"CCTV system has detected player is never wanted. Stopping CCTV system until wanted again", -1);
                            }
                        }));
                        
                        // Clears the suppression flag 300 ms after the report.
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(300, () =>
                        {
                            CrimeDetector.StopCrimeSuppressionByCamera = false;
                        }));

                    }));

                    // One camera per Process call starts a report for the player being seen.
                    break;
                }
                else if (currentCrime == CrimeKind.KillPed)
                {
                    // Only peds within 70 of the player are checked, and only those whose recorded
                    // killer is the player.
                    var peds = World.GetNearbyPeds(Game.Player.Character, 70);
                    foreach (var ped in peds)
                    {
                        if (ped.IsDead && ped.Killer == player.Character)
                        {
                            if (IsInCamerasFOV(camera, ped))
                            {
                                camera.CameraBlip.FlashInterval = 500;
                                camera.CameraBlip.FlashTimeLeft = Config.SecurityCameras.CrimeReportSeconds * 1000;



                                DebugService.Log($"Security camera detected a homicide!");
                                if (!Config.General.DisableNotifications) Screen.ShowHelpText($"Security camera detected a homicide!", -1);
                                this.CurrentlyReportedCrime = currentCrime;

                                // As in the branch above, one delayed report is queued until the
                                // delay resets CurrentlyReportedCrime.
                                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(Config.SecurityCameras.CrimeReportSeconds * 1000, () =>
                                {
                                    CurrentlyReportedCrime = CrimeKind.None;
                                    if (Config.SecurityCameras.CanStopReport == true && camera.CameraProp.HasBeenDamagedBy(Game.Player.Character))
                                    {
                                        CrimeDetector.StopCrimeSuppressionByCamera = false;
                                        return;
                                    }
                                    else
                                    {
                                        CrimeDetector.StopCrimeSuppressionByCamera = true;
                                    }

                                    for (int i = 0; i < 50; i++)
                                    {
                                        CrimeDetector.StopCrimeSuppressionByCamera = true;
                                        DebugService.Log($"Invoking REPORT_CRIME: {(int)currentCrime}");
                                        SafeNative.Call(Hash.REPORT_CRIME, Game.Player, (int)currentCrime, 1);
                                    }

                                    // This branch clears the suppression flag after 3000 ms and,
                                    // unlike the other branch, does not start the never-wanted
                                    // check.
                                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(3000, () =>
                                    {
                                        CrimeDetector.StopCrimeSuppressionByCamera = false;
                                    }));
                                }));

                                break;
                            }
                        }
                    }
                }
            }
        }



        // Runs on every call, whatever happened in the reporting step above.
        foreach (var camera in cameras)
        {
            if (Config.DevMode == true && Config.SecurityCameras.DrawFov)
            {
                DrawCameraFOV(camera);
                DrawCameraVerticalFOV(camera);
            }

            if (IsInCamerasFOV(camera, Game.Player.Character))
            {
                // Red while the camera currently sees the player.
                camera.CameraBlip.Color = BlipColor.Red;
            }
            else
            {
                camera.CameraBlip.Color = BlipColor.WhiteNotPure;
            }

            // A camera the player has damaged is destroyed and moved to destroyedCameras.
            if (camera.CameraProp.HasBeenDamagedBy(player.Character))
            {
                // remove it
                camera.DestroyCamera();
                destroyedCameras.Add(camera);

                cameras.Remove(camera);
                // Removing from cameras ends the foreach, since continuing would make enumeration
                // throw; at most one damaged camera is removed per call.
                break;
            }
            

            float distanceToPlayer = Vector3.Distance(player.Character.Position, camera.Position);
            // && binds tighter than ||, so the blip hides when the player has any wanted level, or
            // when out of range and not seen.
            if (distanceToPlayer > visionDistance && IsInCamerasFOV(camera, Game.Player.Character) == false || player.WantedLevel > 0)
            {
                camera.CameraBlip.DisplayType = BlipDisplayType.Hidden;

            }
            else
            {
                camera.CameraBlip.DisplayType = BlipDisplayType.SecondaryMap;
            }
        }

    }






    private void ScanForCameras()
    {
        // Props are searched within 50 of the player, regardless of visionDistance.
        float scanRadius = 50.0f;

        Prop[] nearbyProps = World.GetNearbyProps(player.Character.Position, scanRadius);

        foreach (var prop in nearbyProps)
        {
            if (prop.Model.IsValid && prop.Model.ToString() is string modelHash && cctvModelHashes.Contains(modelHash))
            {
                // Duplicates are detected by exact position equality, so a prop that moves even
                // slightly would be added again as a new camera.
                if (!cameras.Any(c => c.Position == prop.Position) && !destroyedCameras.Any(dc => dc.Position == prop.Position))
                {
                    cameras.Add(new SecurityCamera(prop));
                }

            }
        }
    }



    /// <summary>
    /// Debug drawing of the horizontal cone: two 10-unit lines at 1.308997 rad total width, 0.6545
    /// rad to each side of the adjusted heading.
    /// </summary>
    public void DrawCameraFOV(SecurityCamera camera)
    {


        var adjustedHeading = camera.AdjustedHeading;

        float headingRadians = adjustedHeading * (float)(Math.PI / 180.0);
        Vector3 viewDirection = new Vector3(
            (float)Math.Cos(headingRadians),
            (float)Math.Sin(headingRadians),
            0
        );

        float fieldOfView = 1.308997f;
        Vector3 leftBound = RotateVector(viewDirection, -fieldOfView / 2);
        Vector3 rightBound = RotateVector(viewDirection, fieldOfView / 2);

        float visionLength = 10.0f;

        Color color;
        if (IsInCamerasFOV(camera, Game.Player.Character))
        {
            color = Color.Red;
        }
        else
        {
            color = Color.Green;
        }

        World.DrawLine(camera.Position, camera.Position + leftBound * visionLength, color);
        World.DrawLine(camera.Position, camera.Position + rightBound * visionLength, color);

    }

    /// <summary>
    /// Debug drawing of the vertical cone: the heading is tilted by -30 degrees, then lines are
    /// drawn 22.5 degrees above and below that tilt.
    /// </summary>
    public void DrawCameraVerticalFOV(SecurityCamera camera)
    {

        var adjustedHeading = camera.AdjustedHeading; 
        float headingRadians = (adjustedHeading) * (float)(Math.PI / 180.0);
        Vector3 viewDirection = new Vector3(
            (float)Math.Cos(headingRadians),
            (float)Math.Sin(headingRadians),
            0
        );

        float viewDirectionTilt = -30 * (float)(Math.PI / 180.0);
        float fieldOfView = 45 * (float)(Math.PI / 180.0);

        Vector3 tiltedViewDirection = RotateVectorVertically(viewDirection, viewDirectionTilt);

        Vector3 upperBound = RotateVectorVertically(tiltedViewDirection, fieldOfView / 2);
        Vector3 lowerBound = RotateVectorVertically(tiltedViewDirection, -fieldOfView / 2);

        float visionLength = 10.0f;
        Color color;
        if (IsInCamerasFOV(camera, Game.Player.Character))
        {
            color = Color.Red;
        }
        else
        {
            color = Color.Green;
        }

        World.DrawLine(camera.Position, camera.Position + upperBound * visionLength, color);
        World.DrawLine(camera.Position, camera.Position + lowerBound * visionLength, color);
    }

    /// <summary>
    /// Rotates around the Z axis (yaw) by angle in radians: (1,0,0) rotated by pi/2 gives about
    /// (0,1,0); Z is kept.
    /// </summary>
    private Vector3 RotateVector(Vector3 vector, float angle)
    {
        float cosAngle = (float)Math.Cos(angle);
        float sinAngle = (float)Math.Sin(angle);
        return new Vector3(
            cosAngle * vector.X - sinAngle * vector.Y,
            sinAngle * vector.X + cosAngle * vector.Y,
            vector.Z
        );
    }

    /// <summary>
    /// Rotates in the Y-Z plane, keeping X: (0,1,0) at -30 degrees gives about (0,0.866,-0.5). A
    /// vector along X is left unchanged.
    /// </summary>
    private static Vector3 RotateVectorVertically(Vector3 vector, float angle)
    {
        float cosAngle = (float)Math.Cos(angle);
        float sinAngle = (float)Math.Sin(angle);
        return new Vector3(
            vector.X,
            cosAngle * vector.Y - sinAngle * vector.Z,
            sinAngle * vector.Y + cosAngle * vector.Z
        );
    }

    /// <summary>
    /// Returns true only when the player is within visionDistance of the camera, the target passes
    /// both angle tests, and the native reports a clear line of sight from the camera prop to the
    /// target.
    /// </summary>
    private static bool IsInCamerasFOV(SecurityCamera camera, Ped target)
    {
        if (camera.Position.DistanceTo(Game.Player.Character.Position) > visionDistance) return false;

        var directionToTarget = target.Position - camera.Position;
        // Normalized so only its direction is used in the angle tests.
        directionToTarget.Normalize();

        var adjustedHeading = camera.AdjustedHeading;

        float headingRadians = (adjustedHeading) * (float)(Math.PI / 180.0);
        Vector3 viewDirection = new Vector3(
            (float)Math.Cos(headingRadians),
            (float)Math.Sin(headingRadians),
            0
        );

        Vector3 viewDirectionTilted = RotateVectorVertically(viewDirection, -30 * (float)(Math.PI / 180.0));

        // Both vectors are flattened to the ground plane; Vector3.Angle gives degrees, so a target
        // up to 75 degrees to either side of the heading passes.
        float angleHorizontal = Vector3.Angle(new Vector3(viewDirectionTilted.X, viewDirectionTilted.Y, 0), new Vector3(directionToTarget.X, directionToTarget.Y, 0));
        bool isInsideHorizontalFOV = angleHorizontal <= 75.0f;

        bool hasLineOfSight = false;

        Vector3 viewDirectionHorizontal = new Vector3(viewDirectionTilted.X, viewDirectionTilted.Y, 0).Normalized;
        Vector3 directionToTargetHorizontal = new Vector3(directionToTarget.X, directionToTarget.Y, 0).Normalized;

        float angleVertical = Vector3.Angle(viewDirectionHorizontal, directionToTargetHorizontal);

        bool isInsideVerticalFOV = angleVertical <= 45.0f;

        // The clear-line-of-sight native is called on every test.
        hasLineOfSight = SafeNative.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, camera.CameraProp, target, 17);

        return isInsideHorizontalFOV && isInsideVerticalFOV && hasLineOfSight;
    }

}
/// <summary>
/// Wraps one camera prop with its map blip and a heading fixed at creation; Position is copied from
/// the prop when the object is built.
/// </summary>
public class SecurityCamera
{
    public Vector3 Position { get; set; }
    public Prop CameraProp { get; set; }
    public Blip CameraBlip { get; set; }

    public float AdjustedHeading { get; private set; }

    public SecurityCamera(Prop prop)
    {
        CameraProp = prop;
        Position = prop.Position;

        InitializeCamera();
    }

    /// <summary>
    /// Prop heading plus the model's adjustment, minus 80: a prop at 100 degrees with a +30 model
    /// gives 50.
    /// </summary>
    public float GetAdjustedHeading()
    {
        float heading = CameraProp.Heading;


        if (SecurityCameras.HeadingAdjustments.TryGetValue(CameraProp.Model.ToString(), out float adjustment))
        {
            heading += adjustment;
        }
        heading -= 80;
        return heading;
    }

    private void InitializeCamera()
    {
        // The blip is also handed to GarbageCleaner under the CCTV type.
        CameraBlip = CameraProp.AddBlip();
        GarbageCleaner.AddBlip(CameraBlip, GarbageCleaner.BlipTypes.CCTV);
        CameraBlip.Sprite = BlipSprite.SecurityCamera;
        CameraBlip.Scale = 0.7f;
        CameraBlip.Color = BlipColor.WhiteNotPure;
        CameraBlip.Name = "Security Camera";

        // Computed once; later rotation of the prop does not change the cone used by the checks.
        AdjustedHeading = GetAdjustedHeading();

        // Adding 80 undoes the offset, so the blip shows the prop heading plus the model
        // adjustment: 50 gives 130.
        CameraBlip.Rotation = (int)AdjustedHeading + 80;
        CameraBlip.Alpha = 100;
        CameraBlip.IsShortRange = true;
    }


    /// <summary>
    /// Plays a one-shot electrical effect on the prop if it still exists, then hides and deletes
    /// its blip.
    /// </summary>
    public void DestroyCamera()
    {
        if (this.CameraProp.Exists())
        {

            HashSet<(string, string)> particleEffects = new HashSet<(string, string)>
            {
                ( "core", "ent_dst_electrical" )
            };

            foreach (var (asset, fxName) in particleEffects)
            {
                SafeNative.Call(Hash.REQUEST_NAMED_PTFX_ASSET, asset);

                // Yields one frame per Script.Wait(0) until the effect asset is loaded, so this
                // call can span several frames.
                while (!SafeNative.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, asset))
                {
                    DebugService.Log("[While] CCTV Manager - HAS_NAMED_PTFX_ASSET_LOADED");

                    GTA.Script.Wait(0);
                }

                SafeNative.Call(Hash.USE_PARTICLE_FX_ASSET, asset);
                SafeNative.Call<int>(Hash.START_PARTICLE_FX_NON_LOOPED_ON_ENTITY, fxName, this.CameraProp.Handle, 0f, 0f, 0f, 0f, 0f, 0f, 1.0f, false, false, false);

                // Ends the loop after the first effect.
                break;
            }
        }

        if (this.CameraBlip.Exists())
        {
            this.CameraBlip.DisplayType = BlipDisplayType.Hidden;
            this.CameraBlip.Delete();
        }


    }
}

public static class WitnessManager
{
    public static bool IsPedWitness(Ped p)
    {
        return false;
    }
}
