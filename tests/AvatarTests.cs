/*
 * Checks the avatar prefab that the example scene spawns as "Avatar(Clone)". An owned avatar's
 * head and hands follow kernel nodes with fixed offsets and its two head renderers are hidden. A
 * missing hand node is logged and that hand is hidden. Without the manager, the XR rig places the
 * parts and every renderer is hidden. An avatar owned by another client gets no follower and keeps
 * all six renderers. Each test loads the scene first and runs frames before it looks.
 */
using QuaviTra;
using UnityEngine;
using Xunit;

public class AvatarTests
{
    /// <summary>
    /// Looked up on every use, because each Scene.Load builds a new scene with a new clone.
    /// </summary>
    static SOLVERENAvatar Avatar => Scene.Find<SOLVERENAvatar>("Avatar(Clone)");

    [Fact]
    public void OwnersHeadAndHandsFollowTheNodesAndItsHeadIsHidden()
    {
        Scene.Load();
        Scene.Frames(3);

        SOLVERENFollowSOLVERENNode head = Avatar.Head.GetComponent<SOLVERENFollowSOLVERENNode>();
        // The follower on the head carries a -90 degree X offset.
        Assert.Equal(-90.0f, head.RotationOffsetsEuler.x);
        Scene.Near(0.0f, 1.7f, 0.5f, Avatar.Head.transform.position);
        Scene.Near(-0.3f, 1.2f, 0.4f, Avatar.HandLeft.transform.position);
        // The right hand's expected rotation is the node's rotation times Euler(270, 0, 90). Only
        // the x, y and z parts are compared, through Near's three-decimal tolerance.
        Quaternion expected = new Quaternion(0.1f, 0.3f, 0.2f, -0.9274f) * Quaternion.Euler(270.0f, 0.0f, 90.0f);
        Quaternion actual = Avatar.HandRight.transform.rotation;
        Scene.Near(expected.x, expected.y, expected.z, new Vector3(actual.x, actual.y, actual.z));

        SOLVEREN.DisplayMgr.GetNode("HandNode").SetPositionWorld(new vrVec3(4.0f, 5.0f, 6.0f));
        Scene.Frames(1);
        // Moving the node to (4, 5, 6) puts the right hand at (4, 6, 5): the second and third
        // coordinates arrive swapped.
        Scene.Near(4.0f, 6.0f, 5.0f, Avatar.HandRight.transform.position);
        // Only the four hand renderers stay enabled. Of the six the avatar has, the two missing
        // ones belong to the head.
        Assert.Equal(new[] { "HandLeft", "HandLeftRenderer", "HandRight", "HandRightRenderer" }, Scene.Shown(Avatar.gameObject));
    }

    [Fact]
    public void UntrackedHandIsLoggedAndHidden()
    {
        // The kernel lacks the left hand's node, so the left hand has nothing to follow.
        var log = Scene.Load(iKernel: Scene.KernelWithout("LeftHandNode"));
        Scene.Frames(3);

        Assert.Contains("[~] SOLVERENAvatar: Couldn't find 'LeftHandNode' to move avatar's left hand", log);
        // The left hand's renderers are hidden as well as the head's.
        Assert.Equal(new[] { "HandRight", "HandRightRenderer" }, Scene.Shown(Avatar.gameObject));
    }

    [Fact]
    public void WithoutTheManagerTheXRRigDrivesTheAvatarAndHidesIt()
    {
        Scene.Load(iWithManager: false);
        Scene.Frames(3);

        // Every part sits at height 1.36, the same height as the camera floor offset that
        // XRInputTests reads.
        Scene.Near(0.2f, 1.36f, 0.1f, Avatar.Head.transform.position);
        Scene.Near(0.0f, 1.36f, 0.4f, Avatar.HandLeft.transform.position);
        Scene.Near(0.4f, 1.36f, 0.4f, Avatar.HandRight.transform.position);
        Assert.Empty(Scene.Shown(Avatar.gameObject));

        // A hand left unassigned is skipped; the rest is still hidden.
        var log = Scene.Load(() => Scene.Find<Unity.Netcode.NetworkManager>("NetworkManager").NetworkConfig.PlayerPrefab.GetComponent<SOLVERENAvatar>().HandLeft = null, iWithManager: false);
        Scene.Frames(3);

        Assert.DoesNotContain(log, line => line.StartsWith("Exception:"));
        // The unassigned hand's own renderer stays shown; the rest are still hidden, and no
        // exception is logged.
        Assert.Equal(new[] { "HandLeft" }, Scene.Shown(Avatar.gameObject));
    }

    [Fact]
    public void NonOwnerAvatarChangesNothing()
    {
        Scene.Load();
        Scene.Frames(1);
        // After the first frame, ownership moves to client 5, so this process no longer owns the
        // avatar.
        Avatar.GetComponent<Unity.Netcode.NetworkObject>().ChangeOwnership(5);
        Scene.Frames(2);

        Assert.Null(Avatar.Head.GetComponent<SOLVERENFollowSOLVERENNode>());
        Assert.Equal(6, Scene.Shown(Avatar.gameObject).Length);
    }
}
