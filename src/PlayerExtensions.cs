using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Extensions methods for `GTA.Player` class.
/// </summary>
public static class PlayerExtensions
{
    /// <summary>
    /// Checks if an `GTA.Ped` object is on screen and visible.
    /// </summary>
    /// <param name="player">The player entity.</param>
    /// <param name="ped">The ped to check</param>
    /// <returns>True if within the player's fov, otherwise false.</returns>
    public static bool IsPedInFov(this Player player, Ped ped)
    {
        // Uses the gameplay camera, not the player's ped, so what counts is what the screen shows;
        // the player argument is never read.
        Vector3 cameraPosition = GameplayCamera.Position;
        Vector3 cameraDirection = GameplayCamera.Direction;

        Vector3 toPed = ped.Position - cameraPosition;
        toPed.Normalize();

        float angle = Vector3.Angle(cameraDirection, toPed);
        float fov = GameplayCamera.FieldOfView;
        // Field of view spans the whole view, so the half angle is compared: with a 50 degree FOV
        // a ped counts up to 25 degrees off centre.
        bool isInFov = angle <= fov / 2;

        // raycast for clear line of sight
        RaycastResult raycast = World.Raycast(cameraPosition, ped.Position, IntersectFlags.Everything, Game.Player.Character);
        // Anything else hit first, or nothing hit at all, counts as not visible, so both checks
        // must pass.
        bool isOnScreen = raycast.DidHit && raycast.HitEntity == ped;

        return isInFov && isOnScreen;
    }

    /// <summary>
    /// Checks if the player can see the given entity.
    /// </summary>
    /// <param name="player">The player entity.</param>
    /// <param name="ent">The entity to check</param>
    /// <returns>True they can see it, otherwise false.</returns>
    public static bool CanSee(this Player player, Entity ent, IntersectFlags flags = IntersectFlags.Everything)
    {
        Vector3 cameraPosition = GameplayCamera.Position;
        Vector3 cameraDirection = GameplayCamera.Direction;

        Vector3 toEntity = ent.Position - cameraPosition;
        toEntity.Normalize();

        float angle = Vector3.Angle(cameraDirection, toEntity);
        float fov = GameplayCamera.FieldOfView;
        // Same cone test as IsPedInFov; flags lets callers choose which kinds of geometry can
        // block the ray.
        bool isInFov = angle <= fov / 2;

        // raycast for clear line of sight
        RaycastResult raycast = World.Raycast(cameraPosition, ent.Position, flags, Game.Player.Character);
        bool isOnScreen = raycast.DidHit && raycast.HitEntity == ent;

        return isInFov && isOnScreen;
    }
}
