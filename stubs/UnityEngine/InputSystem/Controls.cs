// Stand-in for UnityEngine.InputSystem.Controls: button, key and touch controls with this and last frame's state.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
    }

    public class ButtonControl : AxisControl
    {
        internal bool current, previous;

        /// <summary>
        /// A stored flag here, whereas Unity compares the control's value against a press point.
        /// </summary>
        public bool isPressed => current;
        public bool wasPressedThisFrame => current && !previous;
        public bool wasReleasedThisFrame => !current && previous;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class TouchControl : InputControl<TouchState>
    {
        readonly TouchPressControl pressControl = new TouchPressControl { controlName = "press" };

        public TouchPressControl press => pressControl;
    }
}
