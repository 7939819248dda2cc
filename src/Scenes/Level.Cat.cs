using System.Collections.Generic;
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.StandIn;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// The cat's stage actions, garland attack and animation rig, the garland's break sequence and the director's
    /// zones.
    /// </summary>
    public abstract partial class Level
    {
        /// <summary>The placeholder rig: name, parent (index, -1 = the model), local position; the cat faces +z.</summary>
        static readonly (string name, int parent, Vector3 at)[] Bones =
        {
            ("spine.lower", -1, new Vector3(0, 0.22f, -0.12f)),
            ("spine.upper", 0, new Vector3(0, 0.01f, 0.14f)),
            ("neck", 1, new Vector3(0, 0.04f, 0.1f)),
            ("head", 2, new Vector3(0, 0.06f, 0.05f)),
            ("leg.upper.F.L_014", 1, new Vector3(-0.04f, -0.02f, 0.08f)),
            ("leg.lower.FL_015", 4, new Vector3(0, -0.1f, -0.015f)),
            ("foot.F.L_016", 5, new Vector3(0, -0.1f, 0.015f)),
            ("leg.upper.F.R_019", 1, new Vector3(0.04f, -0.02f, 0.08f)),
            ("leg.lower.FR_020", 7, new Vector3(0, -0.1f, -0.015f)),
            ("foot.F.R_021", 8, new Vector3(0, -0.1f, 0.015f)),
            ("mouth", 3, new Vector3(0, -0.03f, 0.07f)),
            ("tail_07", 0, new Vector3(0, 0.02f, -0.06f)),
            ("tail.01_08", 11, new Vector3(0, 0, -0.1f)),
        };

        /// <summary>The states CatAnimationBridge plays, the stage actions' keys among them, and their placeholder lengths.</summary>
        static readonly (string state, float seconds)[] States =
        {
            ("Cat_Observe", 2), ("Locomotion", 1), ("Cat_PrepareJump", 2.4f), ("Cat_Jump", 1.05f), ("Cat_Land", 0.35f),
            ("Cat_Eat", 1.8f), ("Cat_Search", 3), ("Cat_Play", 1.6f), ("Cat_Sniff", 1.25f), ("Cat_Catnip", 2),
            ("Cat_PawAttack", 1.4f), ("Cat_Stand", 0.8f), ("Cat_Run", 0.52f), ("Cat_Sit", 0.65f), ("Cat_SittingIdle", 2),
        };

        /// <summary>The stage actions (the director's actor), the garland attack from under bulb 3, and the animation rig.</summary>
        protected void CatRig()
        {
            CatStageActions stage = catRoot.AddComponent<CatStageActions>();
            Transform paw = Node("Paw target", catRoot.transform, new Vector3(-0.04f, 0.01f, 0.12f)).transform;
            Wire(stage, "session", session, "cat", cat, "paw", paw, "car", world.GetComponentInChildren<ToyCarController>(true));
            Set(director, "actor", stage);

            Transform bulb = garland.Bulbs[3].transform;
            Transform approach = Node("Leap approach", world.transform, new Vector3(bulb.position.x, 0, bulb.position.z - 0.47f)).transform;
            Transform landing = Node("Leap landing", world.transform, new Vector3(bulb.position.x + 0.15f, 0, bulb.position.z - 0.52f)).transform;
            CatGarlandAttack attack = Wire(catRoot.AddComponent<CatGarlandAttack>(), "session", session, "cat", cat, "garland", garland,
                "approachPoint", approach, "landingPoint", landing);
            Wire(cat, "stageActions", stage, "garlandAttack", attack);

            Rig(stage);
        }

        void Rig(CatStageActions stage)
        {
            GameObject model = Node("Model", catRoot.transform);
            var bones = new Transform[Bones.Length];
            for (int i = 0; i < bones.Length; i++)
                bones[i] = Node(Bones[i].name, Bones[i].parent < 0 ? model.transform : bones[Bones[i].parent], Bones[i].at).transform;
            Node("Skin", model.transform).AddComponent<SkinnedMeshRenderer>().bones = bones;
            // The clips hold the rest pose of every bone the bridge turns, as the animated states did.
            AnimationClip[] clips = States.Select(s => Motion(s.state, s.seconds, model.transform, bones.Take(10))).ToArray();
            Animator animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = AnimatorControllers.Create("Cat", clips);
            animator.avatar = AvatarBuilder.BuildGenericAvatar(model, "");
            Wire(catRoot.AddComponent<CatAnimationBridge>(), "session", session, "cat", cat, "stage", stage, "animator", animator, "clips", clips,
                "spineLower", bones[0], "spineUpper", bones[1], "neck", bones[2], "head", bones[3],
                "foreUpper", bones[4], "foreLower", bones[5], "foreFoot", bones[6],
                "rightUpper", bones[7], "rightLower", bones[8], "rightFoot", bones[9], "mouth", bones[10]);
        }

        static AnimationClip Motion(string name, float seconds, Transform model, IEnumerable<Transform> bones)
        {
            var clip = new AnimationClip { name = name };
            foreach (Transform bone in bones)
            {
                string path = bone.name;
                for (Transform t = bone.parent; t != model; t = t.parent) path = t.name + "/" + path;
                Quaternion rest = bone.localRotation;
                clip.SetCurve(path, typeof(Transform), "localRotation.x", AnimationCurve.Linear(0, rest.x, seconds, rest.x));
                clip.SetCurve(path, typeof(Transform), "localRotation.y", AnimationCurve.Linear(0, rest.y, seconds, rest.y));
                clip.SetCurve(path, typeof(Transform), "localRotation.z", AnimationCurve.Linear(0, rest.z, seconds, rest.z));
                clip.SetCurve(path, typeof(Transform), "localRotation.w", AnimationCurve.Linear(0, rest.w, seconds, rest.w));
            }
            return clip;
        }

        /// <summary>One socket a bulb, each bulb hung in its socket, and the wire through them; the fall lands on the floor.</summary>
        protected void BreakSequence()
        {
            Renderer[] bulbs = garland.Bulbs;
            var sockets = new Transform[bulbs.Length];
            LineRenderer wire = Node("Wire", garland.transform).AddComponent<LineRenderer>();
            wire.useWorldSpace = true;
            wire.widthMultiplier = 0.004f;
            wire.positionCount = bulbs.Length;
            for (int i = 0; i < bulbs.Length; i++)
            {
                sockets[i] = Node("Socket " + (i + 1), garland.transform, bulbs[i].transform.localPosition).transform;
                bulbs[i].transform.SetParent(sockets[i], true);
                wire.SetPosition(i, sockets[i].position);
            }
            GarlandBreakSequence sequence = Wire(garland.gameObject.AddComponent<GarlandBreakSequence>(), "session", session, "garland", garland,
                "wire", wire, "sockets", sockets, "floorSurface", world.transform.Find("Floor").GetComponent<BoxCollider>());
            Set(garland, "breakSequence", sequence);
        }

        /// <summary>A zone of the director: a trigger box that no ray or navigation sees.</summary>
        protected void Zone(string name, Vector3 center, Vector3 size, params object[] fields)
        {
            BoxCollider zone = Volume(name, world.transform, center, size);
            triggers.Add(Wire(Wire(zone.gameObject.AddComponent<LevelEventTrigger>(), "zone", zone), fields));
        }

        /// <summary>A trigger box that no ray or navigation sees: a zone, a lesson's volume, where a paw counts, the volume the cat's weight fills.</summary>
        protected static BoxCollider Volume(string name, Transform parent, Vector3 position, Vector3 size)
        {
            GameObject node = Node(name, parent, position);
            node.layer = 2;
            BoxCollider volume = node.AddComponent<BoxCollider>();
            volume.size = size;
            volume.isTrigger = true;
            return volume;
        }
    }
}
