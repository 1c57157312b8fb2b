/*
 * Tests in a hosted main scene check how players are shown: the third-person body driven by
 * replicated pose values, bone hitboxes and the ragdoll on death, where weapons are held in third
 * and first person, team outlines and name tags, weapon skin loadouts, the exterior haze, and
 * which cameras and audio listeners stay on. Most tests get a remote player from
 * BootWithRemotePlayer and push state through the server-side setters or commands. They then
 * advance GameHost time so the replicated values reach the body, and assert on animators,
 * transforms, materials and renderers. The two helpers search the spawned body instance held by
 * PlayerAnimDriver, so they work only after that body exists.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

/// <summary>
/// Presentation in a hosted MainScene: third-person bodies and pose sync, hitboxes, ragdoll,
/// weapon holding, first-person arms, outlines and name tags, weapon skins, exterior haze, cameras
/// and audio listeners.
/// </summary>
public class PresentationTests : EngineFixture
{
    /// <summary>
    /// Because GetComponentsInChildren is passed true, colliders on inactive objects are included.
    /// That lets the tests check each hitbox's own enabled flag rather than miss hitboxes whose
    /// objects are switched off. Only colliders whose names start with BoneHit_ count.
    /// </summary>
    static List<Collider> BoneHitboxes(NetworkPlayer player)
    {
        GameObject body = player.GetComponent<PlayerAnimDriver>().BodyInstance;
        return body.GetComponentsInChildren<Collider>(true).Where(c => c.name.StartsWith("BoneHit_")).ToList();
    }

    /// <summary>
    /// Renderers are searched through their shared materials, which does not create per-renderer
    /// material copies. The first material whose name starts with TeamOutline is returned, or null
    /// when none has one, which is how a body with no outline shows up.
    /// </summary>
    static Material Outline(NetworkPlayer player)
    {
        GameObject body = player.GetComponent<PlayerAnimDriver>().BodyInstance;
        return body.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
            .FirstOrDefault(m => m != null && m.name.StartsWith("TeamOutline"));
    }

    // ---- J31 third-person body, pose sync, hitboxes, ragdoll ----

    [Fact]
    public void RemotePlayersBodyFollowsTheirPoseRpcs()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        var driver = remote.GetComponent<PlayerAnimDriver>();
        Animator animator = driver.BodyAnimator;
        Assert.True(animator.isHuman);
        Assert.True(driver.BodyInstance.activeSelf);
        Assert.Contains(BoneHitboxes(remote), c => c.name == "BoneHit_Head" && c.enabled);
        Transform head = driver.GetHeadBone();
        // The rest rotation is captured before any pitch is sent, so the angle measured later is
        // only the bend the pitch adds.
        Quaternion rest = head.localRotation;

        remote.ServerSetLookPitch(40f, new Vector3(0f, 1.6f, 0f), 75f);
        remote.ServerSetAnimState(6f, false);
        remote.ServerSetCrouched(true);
        // Half a second lets the replicated pitch, speed, grounded and crouch values reach the
        // animator, the head bone and the blocker collider.
        GameHost.RunSeconds(0.5f);

        // The head takes 75 % of the look pitch on top of the animated pose.
        Assert.Equal(30f, Quaternion.Angle(rest, head.localRotation), 0);
        Assert.Equal(6f, animator.GetFloat("Speed"));
        Assert.False(animator.GetBool("Grounded"));
        Assert.True(animator.GetBool("Crouched"));
        var character = remote.GetComponent<PlayerCharacterController>();
        // Crouching shrinks the PlayerBlocker capsule to the controller's crouching height,
        // compared to three decimals.
        Assert.Equal(character.CapsuleHeightCrouching, remote.transform.Find("PlayerBlocker").GetComponent<CapsuleCollider>().height, 3);
    }

    [Fact]
    public void PoseRpcsDropNonFiniteValuesAndClampPitch()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        // Valid values are set first so that the rejected calls below can be shown to leave them
        // untouched.
        remote.ServerSetLookPitch(20f, new Vector3(0f, 1.6f, 0f), 75f);
        remote.ServerSetAnimState(4f, true);

        // A NaN pitch and an infinite speed are dropped entirely, not clamped, so 20 and 4 remain.
        remote.ServerSetLookPitch(float.NaN, Vector3.zero, 75f);
        remote.ServerSetAnimState(float.PositiveInfinity, true);
        Assert.Equal(20f, remote.LookPitch);
        Assert.Equal(4f, remote.AnimSpeed);

        // Values that are finite but too large are clamped instead: 500 becomes 89 and 900 becomes
        // 250.
        remote.ServerSetLookPitch(500f, new Vector3(0f, 1.6f, 0f), 75f);
        remote.ServerSetAnimState(900f, true);
        Assert.Equal(89f, remote.LookPitch);
        Assert.Equal(250f, remote.AnimSpeed);
        GameHost.RunSeconds(0.5f);
        // The body bends at most MaxLookPitch.
        Assert.Equal(remote.GetComponent<PlayerAnimDriver>().MaxLookPitch, remote.GetComponent<PlayerAnimDriver>().AppliedLookPitch, 1);
    }

    [Fact]
    public void DeathTurnsTheBodyIntoARagdollUntilRespawn()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        NetworkPlayer host = NetworkPlayer.FindLocalHumanPlayer();
        // The remote is moved onto the team the host is not on, in slot 0, so the host's damage
        // comes from an opponent.
        remote.ServerAssignTeamAndSlot(host.Team == ArenaTeam.Red ? (int)ArenaTeam.Blue : (int)ArenaTeam.Red, 0);
        GameHost.RunSeconds(0.1f);
        var driver = remote.GetComponent<PlayerAnimDriver>();
        Transform hips = driver.BodyAnimator.GetBoneTransform(HumanBodyBones.Hips);
        // The hips height is recorded while standing so that the fall can be measured after death.
        float standingHips = hips.position.y;

        // 1000 damage kills the remote. 0.6 s then gives the limp rigidbodies time to drop at
        // least 0.1 m.
        host.RequestDamage(remote, 1000f);
        GameHost.RunSeconds(0.6f);

        Assert.True(remote.IsDead);
        Assert.True(driver.IsRagdollActive);
        Assert.False(driver.BodyAnimator.enabled);
        Assert.False(hips.GetComponent<Rigidbody>().isKinematic);
        Assert.True(hips.position.y < standingHips - 0.1f, "the limp body falls: hips at " + hips.position.y + ", standing " + standingHips);
        // While the body is a ragdoll every bone hitbox is off, so the corpse cannot be hit.
        Assert.DoesNotContain(BoneHitboxes(remote), c => c.enabled);

        // After the respawn delay plus half a second the player is alive again, the animator is
        // back on, the bones are kinematic and the head hitbox is enabled.
        GameHost.RunSeconds(remote.RespawnDelay + 0.5f);

        Assert.False(remote.IsDead);
        Assert.False(driver.IsRagdollActive);
        Assert.True(driver.BodyAnimator.enabled);
        Assert.True(hips.GetComponent<Rigidbody>().isKinematic);
        Assert.Contains(BoneHitboxes(remote), c => c.name == "BoneHit_Head" && c.enabled);
    }

    // ---- J32 weapon holding and first-person arms ----

    [Fact]
    public void RemotePlayerHoldsTheSelectedWeaponInTheRightHand()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        var driver = remote.GetComponent<PlayerAnimDriver>();
        var weapons = remote.GetComponent<PlayerWeaponsManager>();
        Transform hand = driver.GetRightHand();
        WeaponController first = weapons.GetActiveWeapon();
        // A held weapon sits under a WeaponBone object, which is itself a child of the right-hand
        // bone, hence the parent.parent check.
        Assert.Equal("WeaponBone", first.transform.parent.name);
        Assert.Same(hand, first.transform.parent.parent);

        // Index 2 selects the weapon named Launcher, which takes the same hand while the first
        // weapon is hidden.
        remote.ServerSetWeaponIndex(2);
        GameHost.RunSeconds(0.3f);

        WeaponController launcher = weapons.GetActiveWeapon();
        Assert.Equal("Launcher", launcher.WeaponName);
        Assert.Same(hand, launcher.transform.parent.parent);
        Assert.True(launcher.gameObject.activeInHierarchy);
        Assert.False(first.gameObject.activeInHierarchy);
        // Aimed along the body's look direction (pitch 0), whatever the wrist does.
        Assert.True(Vector3.Angle(launcher.transform.forward, remote.transform.forward) < 1f);
    }

    [Fact]
    public void LocalPlayersFirstPersonArmsGripTheWeapon()
    {
        // For the local player the weapon sits in the first-person socket. Until a character setup
        // arrives, the weapon's FpHands object and the first-person arms stay off.
        GameHost.Boot();
        GameHost.RunSeconds(0.5f);
        NetworkPlayer me = NetworkPlayer.FindLocalHumanPlayer();
        var weapons = me.GetComponent<PlayerWeaponsManager>();
        WeaponController weapon = weapons.GetActiveWeapon();
        Assert.Same(weapons.WeaponParentSocket, weapon.transform.parent);
        Assert.False(weapon.transform.Find("FpHands").gameObject.activeSelf);
        var arms = me.GetComponent<PitchFireFirstPersonArms>();
        Assert.False(arms.IsActive);

        // A setup JSON with a body turns the arms on, and both hands then snap to the weapon's
        // grip points within 1 cm.
        me.ServerSetCharacterSetup("{\"body\":1}");
        GameHost.RunSeconds(0.2f);

        Assert.True(arms.IsActive);
        var pose = weapon.GetComponent<WeaponHoldPose>();
        Assert.True(Vector3.Distance(arms.RightHand.position, pose.RightHandGrip.position) < 0.01f);
        Assert.True(Vector3.Distance(arms.LeftHand.position, pose.LeftHandGrip.position) < 0.01f);
    }

    // ---- J33 team outlines and name tags ----

    [Fact]
    public void OtherPlayersShowTeamOutlineAndNameTag()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        NetworkPlayer me = NetworkPlayer.FindLocalHumanPlayer();
        // Only other players get an outline and a name tag; the local player has no outline
        // material and its tag is hidden.
        Assert.Null(Outline(me));
        Assert.False(me.transform.Find("NameTag").gameObject.activeSelf);

        Material outline = Outline(remote);
        var tag = remote.transform.Find("NameTag").GetComponent<TMPro.TextMeshPro>();
        Assert.True(tag.gameObject.activeInHierarchy);
        Assert.Equal(remote.DisplayName, tag.text);
        // The tag floats 0.35 m above the head bone and shows the display name.
        Assert.True(Vector3.Distance(remote.GetComponent<PlayerAnimDriver>().GetHeadBone().position + Vector3.up * 0.35f, tag.transform.position) < 0.01f);
        Color before = outline.GetColor("_Color");
        Color tagBefore = tag.color;
        // Red outline is red-dominant, blue is blue-dominant.
        Assert.Equal(remote.Team == ArenaTeam.Red, before.r > before.b);

        ArenaTeam other = remote.Team == ArenaTeam.Red ? ArenaTeam.Blue : ArenaTeam.Red;
        // Moving the remote to the other team recolours the outline to the new team's dominant
        // channel and changes the tag colour.
        remote.ServerAssignTeamAndSlot((int)other, 0);
        GameHost.RunSeconds(0.2f);

        Color after = Outline(remote).GetColor("_Color");
        Assert.Equal(other == ArenaTeam.Red, after.r > after.b);
        Assert.NotEqual(tagBefore, tag.color);
    }

    // ---- J34 weapon skins ----

    [Fact]
    public void WeaponSkinLoadoutIsNormalisedReplicatedAndKeptInTheReplay()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        NetworkPlayer changed = null;
        System.Action<NetworkPlayer> onChanged = p => changed = p;
        NetworkPlayer.OnWeaponSkinsChanged += onChanged;
        try
        {
            // The loadout is three entries separated by pipes. The middle "gold" is replaced by
            // factory, and the change event fires with the player.
            remote.Cmd_SetWeaponSkins("neon|gold|factory");
            Assert.Equal("neon|factory|factory", remote.WeaponSkinLoadout);
            Assert.Same(remote, changed);
            // The player's blaster is re-tinted with the catalog's neon material.
            WeaponController blaster = remote.GetComponent<PlayerWeaponsManager>().GetWeaponAtSlotIndex(0);
            Material neon = WeaponSkinCatalog.Instance.Find("neon").Material;
            Assert.All(blaster.GetComponent<WeaponSkinTarget>().PaintRenderers, r => Assert.Same(neon, r.sharedMaterial));

            changed = null;
            // 200 characters is refused whole: no event fires and the previous loadout is kept.
            remote.Cmd_SetWeaponSkins(new string('x', 200));
            Assert.Null(changed);
            Assert.Equal("neon|factory|factory", remote.WeaponSkinLoadout);

            // A short goal fanfare lets the replay clip be ready within the 0.7 s waited after the
            // goal, so the exported clip's appearances can be checked for the same loadout.
            FootballGameManager.Instance.GoalFanfareSeconds = 0.5f;
            GameHost.RunSeconds(1f);
            BallIntoNetOf(ArenaTeam.Blue);
            GameHost.RunSeconds(0.2f);
            GameHost.RunSeconds(0.5f);
            ReplayAppearance[] appearances = GoalReplayDirector.Instance.ExportClipData().Extension.Appearances;
            Assert.Contains(appearances, a => a.PlayerId == remote.ObjectId && a.WeaponSkins == "neon|factory|factory");
        }
        finally
        {
            NetworkPlayer.OnWeaponSkinsChanged -= onChanged;
        }
    }

    // ---- J35 exterior haze ----

    [Fact]
    public void ExteriorHazeWarmsNearFullTimeAndPulsesOnAGoal()
    {
        GameHost.Boot();
        GameHost.RunSeconds(0.5f);
        // The second value of _Haze holds the profile intensity while play is calm, and the calm
        // colour is kept for comparison.
        var atmosphere = Object.FindFirstObjectByType<ArenaExteriorAtmosphere>();
        ArenaAtmosphereProfile profile = atmosphere.Profile;
        var block = new MaterialPropertyBlock();
        atmosphere.HazeLayers[0].GetPropertyBlock(block);
        Assert.True(atmosphere.HazeLayers[0].enabled);
        Assert.Equal(profile.Intensity, block.GetVector("_Haze").y, 4);
        Color calm = block.GetColor("_HazeColor");

        // A closing window longer than the clock: the whole match counts as its final stretch.
        profile.FinalSeconds = 600f;
        // Once the whole match counts as the final stretch, 1.5 s is enough for the intensity to
        // rise and the colour to warm.
        GameHost.RunSeconds(1.5f);
        atmosphere.HazeLayers[0].GetPropertyBlock(block);
        Assert.True(block.GetVector("_Haze").y > profile.Intensity);
        Color tense = block.GetColor("_HazeColor");
        Assert.True(tense.r > calm.r && tense.b < calm.b, "tension tints toward the warm colour");

        // The ball goes into Blue's net, which is a Red goal, and the haze is expected to flash at
        // least 0.05 redder within 0.4 s.
        BallIntoNetOf(ArenaTeam.Blue);
        GameHost.RunSeconds(0.2f);
        GameHost.RunSeconds(0.2f);
        atmosphere.HazeLayers[0].GetPropertyBlock(block);
        Assert.True(block.GetColor("_HazeColor").r > tense.r + 0.05f, "a Red goal pulses the haze red");
    }

    // ---- J37 cameras and the audio listener ----

    [Fact]
    public void InAMatchOnlyTheLocalPlayersCameraAndListenerAreOn()
    {
        GameHost.Boot();
        // A lobby camera with its own audio listener is created before the match spawns, so the
        // test proves the match switches off cameras it did not create.
        var lobby = new GameObject("LobbyCamera");
        lobby.AddComponent<Camera>();
        lobby.AddComponent<AudioListener>();
        GameHost.RunSeconds(0.3f);
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection("10.0.0.3");
        // The extra time lets the remote player spawn and the camera handover settle before
        // anything is checked.
        GameHost.RunSeconds(0.7f);
        NetworkPlayer remote = PlayerOf(conn);
        NetworkPlayer me = NetworkPlayer.FindLocalHumanPlayer();

        Assert.False(GameObject.Find("Main Camera").GetComponent<Camera>().enabled);
        Assert.False(lobby.GetComponent<Camera>().enabled);
        // Exactly one listener may be enabled, and it must belong to the local player, so audio is
        // never heard from two points.
        AudioListener[] on = Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Where(l => l.enabled).ToArray();
        Assert.Single(on);
        Assert.True(on[0].transform.IsChildOf(me.transform));
        // Cameras on a remote player's body, inactive ones included, all stay off.
        Assert.DoesNotContain(remote.GetComponentsInChildren<Camera>(true), c => c.enabled);
    }
}
