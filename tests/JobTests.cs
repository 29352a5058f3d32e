using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>One test for each job of the plug-in.</summary>
public class JobTests
{
    [Fact]
    public void Load_WritesTheDefaultsAndReadsAnEditedValueOnTheNextStart()
    {
        Host host = World.Start();
        string[] lines = File.ReadAllLines(World.ConfigPath);
        // Only key = value lines are counted, so other lines in the file leave the 17 unchanged.
        Assert.Equal(17, lines.Count(line => line.Contains(" = ")));
        Assert.Contains("FeedFps = 30", lines);
        Assert.True(host.Overlay.enabled);
        // The stub's scene load destroys roots that are not kept, so the overlay must outlive it.
        SceneManager.LoadScene("Factory");
        Assert.NotNull(host.Overlay);

        // A new Host is built instead of calling World.Start, so the edited file is read rather
        // than deleted; the lowercase false must still be understood.
        File.WriteAllLines(World.ConfigPath, lines.Select(line => line.Replace("EnabledAtStart = True", "EnabledAtStart = false")));
        Assert.False(new Host(TextWriter.Null).Overlay.enabled);
    }

    [Fact]
    public void Toggle_HidesTheOverlayAndStopsRendering()
    {
        Host host = World.Start("join Ann", "wait 0.5", "key F8");
        RenderTexture texture = Host.TextureOf(host.Panels()[0]);
        // The count is taken after F8, so any render in the following second would show as a
        // change.
        int renders = texture.RenderCount;
        host.Run("wait 1");
        Assert.False(host.Overlay.enabled);
        Assert.Equal(renders, texture.RenderCount);

        host.Run("key F8");
        host.Run("wait 0.5");
        Assert.True(host.Overlay.enabled);
        Assert.True(texture.RenderCount > renders);
    }

    [Fact]
    public void Feeds_FollowThePlayerList()
    {
        Host host = World.Start("join Ann", "join Bob", "join Cid", "wait 1");
        Assert.Equal(new[] { "Ann", "Bob", "Cid" }, host.Panels().Select(panel => World.Label(panel).text));
        RectTransform bob = host.Panels()[1];
        RenderTexture ann = Host.TextureOf(host.Panels()[0]);

        host.Run("leave Ann");
        // Cid is destroyed directly rather than through a command; both kinds of loss must drop
        // the panel, and Bob's panel must stay the same object.
        Object.Destroy(World.PlayerNamed("Cid").gameObject);
        host.Run("wait 1");
        Assert.Equal(new[] { bob }, host.Panels());
        Assert.False(ann.IsCreated());
    }

    [Fact]
    public void LiveView_RendersFromTheTargetsHeadAndPutsEverythingBack()
    {
        Host host = World.Start("join Ann");
        // A UI-layer renderer under the local player must not reach LastDrawn.
        GameObject youUi = new GameObject("YouUi", typeof(Renderer)) { layer = LayerMask.NameToLayer("UI") };
        youUi.transform.SetParent(host.You.transform, false);
        Vector3 place = host.Camera.transform.position;
        int mask = host.Camera.cullingMask;
        host.Run("wait 0.5");

        Transform head = World.PlayerNamed("Ann").refs.headPos;
        RenderTexture texture = Host.TextureOf(host.Panels()[0]);
        // Eye point: 0.1 along the head's forward and 0.02 along its up.
        Assert.Equal(head.position + head.forward * 0.1f + head.up * 0.02f, texture.LastViewPosition);
        Assert.Equal(new[] { "Ground", "BodyRenderer", "Visor" }, texture.LastDrawn);
        Assert.Equal(CameraClearFlags.SolidColor, texture.LastClearFlags);

        // From here the shared camera and the active texture must read as they did before the
        // feed's render.
        Assert.Equal(place, host.Camera.transform.position);
        Assert.Equal(mask, host.Camera.cullingMask);
        Assert.Equal(CameraClearFlags.Depth, host.Camera.clearFlags);
        Assert.Null(host.Camera.targetTexture);
        Assert.Equal(0.3f, host.Camera.nearClipPlane);
        Assert.True(host.Camera.useOcclusionCulling && host.Camera.allowMSAA);
        Assert.Null(RenderTexture.active);
        Assert.False(host.You.transform.Find("CharacterModel/BodyRenderer").GetComponent<Renderer>().enabled);
        Assert.True(World.PlayerNamed("Ann").GetComponentsInChildren<Renderer>(true).Single().enabled);
    }

    [Fact]
    public void Layout_CentresARowAtTheTop()
    {
        Host host = World.Start("join Ann", "join Bob", "join Cid", "wait 1");
        // Panels 320 wide and 330 apart leave 10-pixel gaps and are centred on the top-centre
        // anchor.
        Assert.Equal(new[] { -330f, 0f, 330f }, host.Panels().Select(panel => panel.anchoredPosition.x));
        Assert.All(host.Panels(), panel =>
        {
            Assert.Equal(-20f, panel.anchoredPosition.y);
            Assert.Equal(new Vector2(0.5f, 1f), panel.anchorMin);
            Assert.Equal(new Vector2(320f, 180f), panel.sizeDelta);
        });
    }

    [Fact]
    public void Labels_ShowTheNicknameElsePlayerNAndCanBeHidden()
    {
        // 'join -' gives a player without a nickname, who is labelled by position as Player 2.
        Host host = World.Start("join Ann", "join -", "wait 1");
        Assert.Equal(new[] { "Ann", "Player 2" }, host.Panels().Select(panel => World.Label(panel).text));

        // The labels are disabled, not destroyed, since World.Label still finds each one.
        host.Run("set ShowNames false");
        host.Run("wait 1");
        Assert.All(host.Panels(), panel => Assert.False(World.Label(panel).enabled));
    }

    [Fact]
    public void Brightness_LiftsAboveGroundAndDarkensUnderground()
    {
        Host host = World.Start("join Ann", "wait 1");
        Assert.Equal(new Color(1f, 1f, 1f, 0.1f), World.Lift(host.Panels()[0]));

        // Underground the lift becomes black (red 0) at alpha 0.2, compared to four decimal
        // places.
        host.Run("scene OldMines");
        host.Run("wait 1");
        Color lift = World.Lift(host.Panels()[0]);
        Assert.Equal(0f, lift.r);
        Assert.Equal(0.2f, lift.a, 4);
    }

    [Fact]
    public void ItemHints_MoveToTheLowerLeftAndBack()
    {
        Host host = World.Start("wait 1");
        Assert.Equal(Vector2.zero, host.Hints.anchorMin);
        Assert.Equal(new Vector2(40f, 120f), host.Hints.anchoredPosition);
        // The hints sit 80 pixels above the health element's offset.
        Assert.Equal(new Vector2(40f, 40f), host.Health.anchoredPosition);

        host.Run("set ItemControlsX 300");
        host.Run("wait 1");
        Assert.Equal(new Vector2(300f, 120f), host.Hints.anchoredPosition);

        // Turning MoveItemControls off restores the lower-right anchor, the (-40, 40) offset and
        // sibling index 0 within 0.1 seconds.
        host.Run("set MoveItemControls false");
        host.Run("wait 0.1");
        Assert.Equal(new Vector2(1f, 0f), host.Hints.anchorMin);
        Assert.Equal(new Vector2(-40f, 40f), host.Hints.anchoredPosition);
        Assert.Equal(0, host.Hints.GetSiblingIndex());
    }

    [Fact]
    public void Shutdown_PutsTheHintsBackAndReleasesTheTextures()
    {
        Host host = World.Start("join Ann", "wait 1");
        RenderTexture texture = Host.TextureOf(host.Panels()[0]);
        // Quit must put the hints back as above, release each feed texture and remove the overlay.
        host.Quit();
        Assert.Equal(new Vector2(1f, 0f), host.Hints.anchorMin);
        Assert.Equal(new Vector2(-40f, 40f), host.Hints.anchoredPosition);
        Assert.False(texture.IsCreated());
        Assert.Null(host.Overlay);
    }
}
