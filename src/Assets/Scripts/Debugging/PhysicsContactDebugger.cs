/*
 * Collects each physics step's collisions between this object and other Rigidbodies and shows them
 * on screen for debugging. OnCollisionStay adds impulse, contact count, normals and points per
 * other body into currentContacts. FixedUpdate turns those sums into averaged snapshots in
 * displayContacts, adds velocity, sleep state and physics-material values, and then clears the
 * sums. LateUpdate draws each averaged normal, and OnGUI lists the snapshot values. Unity runs
 * FixedUpdate before the physics simulation and collision callbacks after it, so each snapshot
 * describes the contacts reported in the previous step.
 */
using UnityEngine;
using System.Collections.Generic;

public class PhysicsContactDebugger : MonoBehaviour
{
    /// <summary>
    /// Per-body record. In currentContacts, normal and point hold running sums. In a
    /// displayContacts snapshot they hold averages, and the remaining fields are filled only on the
    /// snapshot.
    /// </summary>
    private class ContactData
    {
        public Rigidbody rb;

        public float impulse;
        public int contactCount;

        public Vector3 normal;
        public Vector3 point;

        public Vector3 velocity;
        public float speed;

        public bool sleeping;

        public float staticFriction;
        public float dynamicFriction;
        public float bounciness;

        public PhysicsMaterialCombine frictionCombine;
        public PhysicsMaterialCombine bounceCombine;

        /// <summary>
        /// When false, the friction and bounce fields keep their defaults and OnGUI prints "Physics
        /// Material: None" instead.
        /// </summary>
        public bool hasMaterial;
    }
    Rigidbody playerRb;
    /// <summary>
    /// Keyed by the other body, so several collision callbacks with it in one step, for example
    /// from several of its colliders, land in one record.
    /// </summary>
    Dictionary<Rigidbody, ContactData> currentContacts = new();
    Dictionary<Rigidbody, ContactData> displayContacts = new();

    void Awake()
    {
        // Used only to ignore collisions reported against the object's own body.
        playerRb = GetComponent<Rigidbody>();
    }

    void OnCollisionStay(Collision collision)
    {
        Rigidbody otherRb = collision.rigidbody;

        // Contacts with colliders that have no Rigidbody, such as static geometry, are not
        // recorded.
        if (otherRb == null || otherRb == playerRb)
            return;

        if (!currentContacts.TryGetValue(otherRb, out ContactData data))
        {
            data = new ContactData();
            data.rb = otherRb;
            currentContacts.Add(otherRb, data);
        }

        data.impulse += collision.impulse.magnitude;
        data.contactCount += collision.contactCount;

        // Sums rather than averages; FixedUpdate divides by contactCount.
        foreach (ContactPoint contact in collision.contacts)
        {
            data.normal += contact.normal;
            data.point += contact.point;

            Debug.DrawRay(contact.point, contact.normal, Color.green);
        }
    }

    void FixedUpdate()
    {
        // Rebuilt from scratch each step, so a body that stopped touching disappears after the
        // next snapshot.
        displayContacts.Clear();

        foreach (ContactData data in currentContacts.Values)
        {
            // Skips bodies destroyed since their contact was recorded.
            if (data.rb == null)
                continue;

            ContactData snapshot = new ContactData();

            snapshot.rb = data.rb;
            snapshot.impulse = data.impulse;
            snapshot.contactCount = data.contactCount;
            snapshot.normal = data.normal;
            snapshot.point = data.point;

            snapshot.velocity = data.rb.linearVelocity;
            snapshot.speed = data.rb.linearVelocity.magnitude;
            snapshot.sleeping = data.rb.IsSleeping();

            // The material comes from the first Collider on the body's own GameObject, which need
            // not be the collider that touched.
            Collider collider = data.rb.GetComponent<Collider>();

            if (collider != null &&
                collider.sharedMaterial != null)
            {
                PhysicsMaterial mat =
                    collider.sharedMaterial;

                snapshot.hasMaterial = true;

                snapshot.staticFriction =
                    mat.staticFriction;

                snapshot.dynamicFriction =
                    mat.dynamicFriction;

                snapshot.bounciness =
                    mat.bounciness;

                snapshot.frictionCombine =
                    mat.frictionCombine;

                snapshot.bounceCombine =
                    mat.bounceCombine;
            }

            // The result is an average, not a unit vector: normals (0,1,0) and (1,0,0) give
            // (0.5,0.5,0), about 0.71 long, and opposing normals can cancel to zero. The guard
            // avoids dividing by zero.
            if (snapshot.contactCount > 0)
            {
                snapshot.normal /= snapshot.contactCount;
                snapshot.point /= snapshot.contactCount;
            }

            displayContacts.Add(snapshot.rb, snapshot);
        }

        // Clearing after the snapshot makes the next step's callbacks start from zero sums.
        currentContacts.Clear();
    }

    void LateUpdate()
    {
        foreach (ContactData data in displayContacts.Values)
        {
            if (data.rb == null) continue;

            Debug.DrawRay(
                data.point,
                data.normal,
                Color.yellow
            );
        }
    }

    void OnGUI()
    {
        GUILayout.BeginArea(
            new Rect(10, 10, 500, 600),
            GUI.skin.box
        );

        GUILayout.Label(
            "PHYSICS CONTACT DEBUGGER"
        );

        if (displayContacts.Count == 0)
        {
            GUILayout.Label(
                "No Rigidbody contacts."
            );

            GUILayout.EndArea();
            return;
        }

        foreach (ContactData data in displayContacts.Values)
        {
            if (data.rb == null)
                continue;

            // Spreads one step's impulse over fixedDeltaTime: 0.2 N·s with a 0.02 s step gives 10
            // N.
            float force =
                data.impulse /
                Time.fixedDeltaTime;

            GUILayout.Space(10);

            GUILayout.Label(
                "OBJECT: " + data.rb.name
            );

            GUILayout.Label(
                "Mass: " +
                data.rb.mass.ToString("F1") +
                " kg"
            );

            GUILayout.Label(
                "Velocity: " +
                data.velocity
            );

            GUILayout.Label(
                "Speed: " +
                data.speed.ToString("F2") +
                " m/s"
            );

            GUILayout.Label(
                "Frame Impulse: " +
                data.impulse.ToString("F3") +
                " N·s"
            );

            GUILayout.Label(
                "Estimated Force: " +
                force.ToString("F1") +
                " N"
            );

            GUILayout.Label(
                "Contacts: " +
                data.contactCount
            );

            GUILayout.Label(
                "Average Normal: " +
                data.normal
            );

            GUILayout.Label(
                "Sleeping: " +
                data.sleeping
            );

            if (data.hasMaterial)
            {
                GUILayout.Label(
                    "Static Friction: " +
                    data.staticFriction
                );

                GUILayout.Label(
                    "Dynamic Friction: " +
                    data.dynamicFriction
                );

                GUILayout.Label(
                    "Bounciness: " +
                    data.bounciness
                );

                GUILayout.Label(
                    "Friction Combine: " +
                    data.frictionCombine
                );

                GUILayout.Label(
                    "Bounce Combine: " +
                    data.bounceCombine
                );
            }
            else
            {
                GUILayout.Label(
                    "Physics Material: None"
                );
            }
        }

        GUILayout.EndArea();
    }
}
