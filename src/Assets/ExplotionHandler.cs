/*
 * Applies explosion impulses. ExplodeAt chooses a routine by type, and the bullet routine pushes
 * every child rigidbody of this object and then the player. Child bodies get a force that falls
 * off with the square of distance. The player gets a velocity change picked from a table of
 * distance bands, which is passed to PlayerMotor with a speed cap.
 */
using UnityEngine;

public class ExplotionHandler : MonoBehaviour
{
    [Header("Refrances")]
    [SerializeField] Transform Player;
    [SerializeField] Transform CameraRoot;
    [SerializeField] PlayerMotor playerMotor;

    [Header("BulletExposion")]
    [SerializeField] private float BulletExplosionStrength;
    [SerializeField] private float BulletExplosionRadius;
    [SerializeField] private float playerBulletExplosionStrength;
    [SerializeField] private float playerBulletExplosionRadius;
    [SerializeField] private float[] playerBulletExplosionBands;
    [SerializeField] private float bulletMaxPlayerSpeed;

    private void Awake()
    {
        // Overrides any serialized motor with the one on Player, so Player must be assigned before
        // Awake.
        playerMotor = Player.GetComponent<PlayerMotor>();
    }

    public void ExplodeAt(Vector3 center, ExplosionType explotionType)
    {
        // Only Bullet is handled; any other type, Grenede included, does nothing.
        switch(explotionType)
        {
            case (ExplosionType.Bullet):
                {
                    BulletExplosion(center);
                    break;
                }
        }
    }

    void BulletExplosion(Vector3 center)
    {
        ExplodeAllRigidBodies(center, BulletExplosionStrength, BulletExplosionRadius);
        ExplodePlayer(center, playerBulletExplosionStrength, playerBulletExplosionRadius, bulletMaxPlayerSpeed);
    }
    
    void ExplodeAllRigidBodies(Vector3 center, float strength, float radius)
    {
        // Only direct children of this object are affected, and each one in range needs a
        // Rigidbody because the lookup result is used without a check.
        for (int i = 0; i < this.transform.childCount; i++)
        {
            var child = this.transform.GetChild(i);
            Vector3 childPos = child.position;
            float calcRaidus = Vector3.Distance(center, childPos);
            if (calcRaidus <= radius)
            {
                Vector3 direction = (childPos - center).normalized;
                Rigidbody rb = child.GetComponent<Rigidbody>();
                Vector3 explosionForce = direction * CalcExplosionForce(strength, calcRaidus, radius);
                rb.AddForce(explosionForce, ForceMode.Force);
            }
            else
            {
                continue;
            }
        }
    }
        private void ExplodePlayer(Vector3 center, float strength, float radius, float maxspeed)
    {
        // The direction is measured from the camera root, but the range check below uses the
        // player's position.
        Vector3 direction = (CameraRoot.position - center).normalized;
        float calcRaidus = Vector3.Distance(center, Player.position);
        if (calcRaidus > radius)
        {
            return;
        }
        Rigidbody rb = Player.gameObject.GetComponent<Rigidbody>();
        Vector3 explosionForce = direction * CalcBandedExplosionForce(strength, calcRaidus, radius, playerBulletExplosionBands);
        playerMotor.AddExplosionForce(explosionForce, maxspeed, ForceMode.VelocityChange);
    }
    float CalcExplosionForce(float strength, float distance, float radius)
    {
        // Example: strength 100, distance 5, radius 10 gives closeness 0.5 and force 0.25 × 100 =
        // 25; at the radius the force is 0.
        float closeness = (1f - (distance / radius));
        return closeness * closeness * strength;
    }
    float CalcBandedExplosionForce(float strength, float distance, float radius, float[] distanceBands)
    {
        // Closer distances pick higher indices. Example: 5 bands, distance 3, radius 10 gives
        // ceil(0.7 × 4) = 3, so band 3; the centre maps to the last band and the edge maps to band
        // 0.
        int bandnum = Mathf.CeilToInt((1f - (distance / radius)) * (distanceBands.Length - 1));
        return distanceBands[bandnum] * strength;
    }
}
public enum ExplosionType
{
    Bullet,
    Grenede
}
