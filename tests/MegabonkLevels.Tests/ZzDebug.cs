using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using UnityEngine;
using Xunit;
namespace MegabonkLevels.Tests;
public class ZzDebug
{
    [Fact]
    public void Rails()
    {
        var level = new JsonObject { ["schemaVersion"] = 4, ["gameBuildId"] = "", ["map"] = 1, ["stageIndex"] = 0, ["tier"] = 0, ["seed"] = 704,
            ["packs"] = new JsonObject(), ["edits"] = new JsonArray(), ["grindRequiresSlide"] = true };
        Directory.CreateDirectory(Game.Levels); File.WriteAllText(Path.Combine(Game.Levels, "dbg.mblevel.json"), level.ToJsonString());
        int from = Game.Log().Length;
        Runs.Ok(new JsonObject { ["command"] = "load-level", ["path"] = Path.Combine(Game.Levels, "dbg.mblevel.json") }.ToJsonString());
        Runs.Until(from, "KillFloor: armed"); Game.Frames(120);
        if (Runs.State()["editor"]!.GetValue<bool>()) Runs.Ok("""{"command":"editor","enabled":false}""");
        Game.Frames(10);
        var sb = new System.Text.StringBuilder();
        var rails = UnityEngine.Object.FindObjectsOfType<Rail>();
        rails[0].transform.SetPositionAndRotation(new Vector3(0f, 60f, 0f), Quaternion.identity);
        rails[1].transform.SetPositionAndRotation(new Vector3(0f, 60f, 21f), Quaternion.identity);
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(0f, 60f, 45f);
        wall.transform.localScale = new Vector3(10f, 10f, 2f);
        Physics.SyncTransforms();
        Runs.Ok("""{"command":"grind-slide","held":true}""");
        Runs.Ok("""{"command":"teleport","position":[0,60,2]}""");
        for (int i = 0; i < 80; i++) {
            Game.Frames(1);
            var p = MyPlayer.Instance!.playerMovement.rb.position;
            sb.Append($"{p.z:F1} ");
            foreach (var h in Physics.RaycastAll(p, Vector3.forward, 5f, ~0, QueryTriggerInteraction.Ignore))
                sb.AppendLine($"HIT {h.collider.name} {h.collider.GetType().Name} trig={h.collider.isTrigger} d={h.distance} n={h.normal} root={h.collider.transform.root.name} b={h.collider.bounds.min}{h.collider.bounds.max}");
        }
        File.WriteAllText("/work/scratch/TEST-GAMEPLAY/dbg.log", sb + "\n" + Game.Log()[from..]);
    }
}
