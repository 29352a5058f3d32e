/*
 * Checks the rules under the jobs: panel wrapping, stacking and size clamps, frame pacing limits,
 * renderer and camera fallbacks, and which hint containers move.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Layout_WrapsRowsStacksTopRightColumnsAndClampsSizes()
    {
        Host host = World.Start(Enumerable.Range(1, 7).Select(n => "join P" + n).Append("wait 1").ToArray());
        List<RectTransform> panels = host.Panels();
        // Five 320-wide panels with 10-pixel gaps fit a 1920 row; the sixth and seventh wrap to y
        // = -20 - 180 - 10 = -210, centred at ±165.
        Assert.Equal(new Vector2(-165f, -210f), panels[5].anchoredPosition);
        Assert.Equal(new Vector2(165f, -210f), panels[6].anchoredPosition);

        host.Run("set FeedPosition topright");
        host.Run("wait 1");
        Assert.Equal(new Vector2(1f, 1f), panels[0].pivot);
        // Top right stacks down a column: panel 4 lands at -20 - 4×190 = -780, and panel 5 opens
        // the next column 330 further left at -350.
        Assert.Equal(new Vector2(-20f, -780f), panels[4].anchoredPosition);
        Assert.Equal(new Vector2(-350f, -20f), panels[5].anchoredPosition);

        host.Run("set FeedWidth 5000");
        host.Run("set FeedHeight 1");
        host.Run("wait 1");
        // Width 5000 is held to 960 and height 1 is raised to 90.
        Assert.Equal(new Vector2(960f, 90f), panels[0].sizeDelta);
    }

    [Fact]
    public void Pacing_FollowsFeedFpsHeldToOneThroughOneHundredTwenty()
    {
        Host host = World.Start("set FeedFps 1000", "join Ann", "wait 0.1");
        RenderTexture texture = Host.TextureOf(host.Panels()[0]);
        int before = texture.RenderCount;
        for (int frame = 0; frame < 1000; frame++)
        {
            Engine.Step(0.001f);
        }
        // FeedFps 1000 is held to 120, so one second in 1 ms steps gives 100 to 120 renders.
        Assert.InRange(texture.RenderCount - before, 100, 120);

        host.Run("set FeedFps 0");
        before = texture.RenderCount;
        host.Run("wait 3");
        // FeedFps 0 is raised to 1, so three seconds give about three renders.
        Assert.InRange(texture.RenderCount - before, 2, 4);
    }

    [Fact]
    public void Rendering_KeepsAnOffRendererOffAndFallsBackToCameraMain()
    {
        Host host = World.Start("join Ann");
        Renderer body = World.PlayerNamed("Ann").GetComponentsInChildren<Renderer>(true).Single();
        body.enabled = false;
        host.Run("wait 0.5");
        // A renderer the game had turned off stays off after the feed renders.
        Assert.False(body.enabled);

        // Without MainCamera.instance the feed still renders through Camera.main; once that camera
        // is disabled, rendering stops.
        MainCamera.instance = null;
        RenderTexture texture = Host.TextureOf(host.Panels()[0]);
        int renders = texture.RenderCount;
        host.Run("wait 0.5");
        Assert.True(texture.RenderCount > renders);

        host.Camera.enabled = false;
        renders = texture.RenderCount;
        host.Run("wait 0.5");
        Assert.Equal(renders, texture.RenderCount);
    }

    [Fact]
    public void ItemHints_MoveOnlyAStrongContainerOnTheRight()
    {
        Host host = World.Start();
        // The scene's own hints are removed so that only the added containers count.
        Object.Destroy(host.Hints.gameObject);
        RectTransform single = host.AddHints("Box", new Vector2(1f, 0.5f), Vector2.zero, "[E] Use");
        RectTransform excluded = host.AddHints("InventoryBar", new Vector2(1f, 1f), Vector2.zero, "[1] Drop", "[2] Throw");
        RectTransform left = host.AddHints("Tips", new Vector2(0f, 0.5f), Vector2.zero, "[F] Use", "[G] Drop");
        host.Run("wait 1");
        Assert.Equal(new Vector2(1f, 0.5f), single.anchorMin);
        Assert.Equal(new Vector2(1f, 1f), excluded.anchorMin);
        Assert.Equal(new Vector2(0f, 0.5f), left.anchorMin);

        RectTransform named = host.AddHints("HintBox", new Vector2(1f, 0f), Vector2.zero, "[R] Use");
        host.Run("wait 1");
        // A one-entry container named HintBox is moved to (0, 0), so the name counts where one
        // entry alone does not.
        Assert.Equal(Vector2.zero, named.anchorMin);
    }
}
