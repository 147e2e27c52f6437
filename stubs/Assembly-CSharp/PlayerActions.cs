// Stand-in for the game's generated input actions: the look action of the movement map.
using UnityEngine.InputSystem;

public class PlayerActions
{
    public MovementActions Movement => new MovementActions(look);

    private readonly InputAction look = new InputAction("Look", InputActionType.Value, "<Mouse>/delta");

    public struct MovementActions
    {
        internal MovementActions(InputAction look) { Look = look; }

        public InputAction Look { get; }
    }
}
