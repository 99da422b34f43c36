/// <summary>
/// Abilities the player has unlocked. All off until something turns them on.
/// </summary>
public static class PlayerAbilities
{
    public static bool dash = false;
    public static bool wallJump = false;
}
