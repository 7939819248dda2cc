/*
 * Reuses TutorialOvalGraphic's drawing and hit-testing unchanged, as its own component type.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Tutorial
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TutorialCardGraphic : TutorialOvalGraphic
    {
    }
}
