/*
 * Builds the pieces a level's toys share. A toy's place is a node holding a trigger reach box on
 * the Interactable layer and a floor ring. The CatDistraction overload later looks that ring up by
 * the name "Ring", wires the distraction and adds it to distractions. Laser builds a pickup, a
 * world pointer, a hidden dot and beam, and a hidden in-hand model under the view camera. It then
 * registers the laser as a toy and as the director's laser, and adds both a world presentation and
 * a held presentation through Animate.
 */
using SeldeTor.Presentation;
using UnityEngine;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>A level's toys: their places, status rings and visuals, and the laser pointer.</summary>
    public abstract partial class Level
    {
        /// <summary>A toy's place: the focus volume and the status ring stay here while its visual moves.</summary>
        protected GameObject Toy(string name, Vector3 position)
        {
            GameObject toy = Node(name, world.transform, position);
            // The 0.1 cube is centred 0.05 up, so its bottom rests at the place's own height.
            Box("Reach", toy.transform, new Vector3(0, 0.05f, 0), new Vector3(0.1f, 0.1f, 0.1f), Interactable).isTrigger = true;
            Ring(toy.transform);
            return toy;
        }

        protected void Toy(CatDistraction toy, string label, string action, Transform visual)
        {
            // Find("Ring") needs the child that Ring creates; without it, Find returns null and
            // the GetComponent call throws a NullReferenceException.
            Wire(toy, "session", session, "displayName", label, "actionLabel", action,
                "statusRing", toy.transform.Find("Ring").GetComponent<MeshRenderer>(), "movingVisual", visual);
            distractions.Add(toy);
        }

        /// <summary>
        /// A 0.12-wide disc 0.002 thick, centred 0.001 up so that its underside sits at the place's
        /// height.
        /// </summary>
        protected void Ring(Transform toy) => Visual("Ring", toy, new Vector3(0, 0.001f, 0), new Vector3(0.12f, 0.002f, 0.12f));

        protected static Transform Visual(string name, Transform parent, Vector3 position, Vector3 size)
        {
            GameObject node = Node(name, parent, position);
            // size is applied as localScale, so every child of this node inherits the scale as
            // well.
            node.transform.localScale = size;
            node.AddComponent<MeshRenderer>();
            return node.transform;
        }

        protected static AudioSource Source(GameObject owner, AudioClip clip, bool loop, float spatialBlend = 0)
        {
            AudioSource source = owner.AddComponent<AudioSource>();
            // The source stays silent until played; with the default spatialBlend of 0 it plays as
            // fully 2D sound.
            source.playOnAwake = false;
            source.spatialBlend = spatialBlend;
            source.clip = clip;
            source.loop = loop;
            return source;
        }

        /// <summary>The pointer lies on the floor; once taken it shows in the hand, and its beam and dot while fired.</summary>
        protected void Laser(Vector3 position, bool startEquipped)
        {
            GameObject root = Node("Laser pointer", world.transform, position);
            BoxCollider pickup = Box("Pickup", root.transform, new Vector3(0, 0.05f, 0), new Vector3(0.08f, 0.1f, 0.08f), Interactable);
            pickup.isTrigger = true;
            Ring(root.transform);
            Transform pointer = Visual("Pointer", root.transform, new Vector3(0, 0.008f, 0), new Vector3(0.016f, 0.016f, 0.07f));
            // The dot starts hidden at the root and becomes the toy's moving visual.
            Transform dot = Visual("Dot", root.transform, Vector3.zero, Vector3.one * 0.008f);
            dot.gameObject.SetActive(false);
            LineRenderer beam = Node("Beam", root.transform).AddComponent<LineRenderer>();
            beam.widthMultiplier = 0.002f;
            beam.enabled = false;
            // Parented to the view so it follows the camera: slightly right of, below and in front
            // of it, and hidden until the pointer is taken.
            Transform hand = Visual("Laser in hand", view.transform, new Vector3(0.014f, -0.014f, 0.03f), new Vector3(0.006f, 0.006f, 0.03f));
            hand.gameObject.SetActive(false);
            LaserDistraction laser = Wire(root.AddComponent<LaserDistraction>(), "input", input, "player", player, "cat", cat,
                "handModel", hand.gameObject, "worldPointer", pointer.GetComponent<MeshRenderer>(), "pickupCollider", pickup, "beam", beam, "startEquipped", startEquipped);
            // Works because Ring was called on this root above, so the "Ring" child exists.
            Toy(laser, "Лазер", "Включить лазер", dot);
            Set(director, "laser", laser);
            Animate(root, PropPresentationKind.WorldLaser, pointer).laser = laser;
            // The hand's art rises into view in place of the hand model, and the beam leaves from its lens.
            GameObject art = Node("Laser art", view.transform, hand.localPosition);
            // The art starts at the hand model's local position and inactive. Lens and Button are
            // children of art rather than of the scaled body, so their sizes are not multiplied by
            // the hand's scale.
            art.SetActive(false);
            Visual("Laser body", art.transform, Vector3.zero, hand.localScale);
            // The hand model's renderer is the source this held art follows, and it stays off.
            PropAnimationPresentation held = Animate(root, PropPresentationKind.HeldLaser, art.transform, hand.GetComponent<MeshRenderer>());
            held.laser = laser;
            held.lens = Visual("Lens", art.transform, new Vector3(0, 0, 0.015f), Vector3.one * 0.004f).GetComponent<MeshRenderer>();
            held.button = Visual("Button", art.transform, new Vector3(0, 0.003f, 0.004f), new Vector3(0.002f, 0.001f, 0.003f));
            held.laserBeam = beam;
            // The source is built with no clip; the click sound goes into actionSound separately.
            held.audioSource = Source(art, null, false);
            held.actionSound = Clip("Laser click", 0.1f);
        }

        /// <summary>A prop's animation on the prop: its art moves over the sources it follows, whose renderers stay off.</summary>
        protected PropAnimationPresentation Animate(GameObject prop, PropPresentationKind kind, Transform art, params Renderer[] sources)
        {
            PropAnimationPresentation animation = prop.AddComponent<PropAnimationPresentation>();
            animation.kind = kind;
            animation.session = session;
            animation.input = input;
            animation.art = art;
            animation.suppressedSources = sources;
            return animation;
        }

    }
}
