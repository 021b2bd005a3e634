/*
 * Puts two blips on one entity: a small fixed main blip and a pulse whose scale and alpha are
 * animated around it. Three id-less ContinuousAsyncEvents queued through GlobalAsync drive it, so
 * nothing changes unless GlobalAsync.Update is being called. One event animates the pulse and
 * finally deletes both blips, one hides the pulse once the player comes within
 * ExpandingShowDistance, and one deletes the pulse when the main blip is gone. The constructor,
 * Delete and these callbacks share InProgress and the captured radius and alpha locals.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Animated blip that gets the users attention.
/// </summary>
public class AttentionBlip
{
    private Blip MainBlip;
    private Blip ExpandingBlip;

    private Entity BaseEntity;

    private int ExpandingShowDistance;
    private float MainBlipScale;

    /// <summary>
    /// Cleared by Delete or when the main blip's entity disappears; the animation event reads it to
    /// decide when to remove both blips.
    /// </summary>
    private bool InProgress;

    /// <summary>
    /// Makes the attention blip.
    /// </summary>
    /// <param name="entity">Entity to attach too</param>
    /// <param name="mainBlipScale">Scale of main blip</param>
    /// <param name="expandingShowDistance">Distance at where it stops showing</param>
    public AttentionBlip(Entity entity, float mainBlipScale = 0.5f, int expandingShowDistance = 20)
    {
        BaseEntity = entity;
        ExpandingShowDistance = expandingShowDistance;
        MainBlipScale = mainBlipScale;
        InProgress = true;
        CreateBlip();
    }

    /// <summary>
    /// Deletes the blip.
    /// </summary>
    public void Delete()
    {
        // Only sets a flag. The blips are removed by the animation event's once-false action on
        // its next checked update, at least 10 ms later.
        InProgress = false;
    }

    private void CreateBlip()
    {
        // The entity must be non-null because both blips attach to it; the main blip gets the
        // higher priority of the two.
        ExpandingBlip = BaseEntity.AddBlip();
        MainBlip = BaseEntity.AddBlip();
        MainBlip.Priority = 10;
        ExpandingBlip.Priority = 1;

        ExpandingBlip.Sprite = (BlipSprite)373;
        MainBlip.Sprite = (BlipSprite)373;
        MainBlip.Color = BlipColor.White;
        MainBlip.Scale = MainBlipScale;
        MainBlip.Name = "?";
        MainBlip.IsShortRange = true;

        ExpandingBlip.Color = BlipColor.White;

        GarbageCleaner.AddBlip(MainBlip, GarbageCleaner.BlipTypes.Default);
        GarbageCleaner.AddBlip(ExpandingBlip, GarbageCleaner.BlipTypes.Default);

        // The animation lambda captures these locals, so they keep their values from one tick to
        // the next.
        float radius = 1f;
        int alpha = 100;
        ExpandingBlip.Scale = radius;
        // The first tick overwrites this 200 with the decremented local alpha, 99.
        ExpandingBlip.Alpha = 200;

        SafeNative.Call((Hash)0x75A16C3DA34F1245, ExpandingBlip, false);

        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
             () => InProgress && ExpandingBlip.Exists(),

             // while TRUE tick
            () =>
            {
                // Each cycle runs from 0.9 to 2.3 in steps of 0.007, which takes 200 ticks, while
                // alpha falls from 200 and stops at 9 after 191 ticks.
                if (radius >= 2.3f) { radius = 0.9f; alpha = 200; }  // loop
                radius += 0.007f;
                if (alpha >= 10) alpha--;
                ExpandingBlip.Alpha = alpha;
                ExpandingBlip.Scale = radius;
                // Losing the main blip's entity ends the animation, which then deletes both blips.
                if (MainBlip.Entity == null || !MainBlip.Entity.Exists())
                {
                    InProgress = false;
                }
            },

            // once FALSE onset
            () =>
            {
                MainBlip.Delete();
                ExpandingBlip.Delete();
            },

            10
        ));




        // True while the player is at least ExpandingShowDistance from the main blip. Once the
        // player comes closer, or the main blip is gone, the pulse is hidden and this event
        // finishes, so this code does not show the pulse again.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => MainBlip.Exists() && MainBlip.Position.DistanceTo(Game.Player.Character.Position) >= ExpandingShowDistance,

            // while TRUE tick
            () => { },

            // once FALSE onset
            () =>
            {
                ExpandingBlip.DisplayType = BlipDisplayType.NoDisplay;
            },

            1000
        ));






        // Deletes the pulse blip once the main blip no longer exists, checked at most once per
        // second.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => MainBlip.Exists(),

            // while TRUE tick
            () => { },

            // once FALSE onset
            () =>
            {
                ExpandingBlip.Delete();
            },

            1000
        ));



    }
}
