/*
 * Throws a grenade that explodes after a three-second fuse. On explosion it damages each enemy
 * within damageArea of it and spawns a particle copy at its position for each enemy hit. It then
 * plays its own particle and destroys itself three seconds later.
 */
using UnityEngine;
using Unity.FPS.Game;

namespace Unity.FPS.Gameplay
{
    public class Grenade : MonoBehaviour
    {
        public int damage;
        public float damageArea;
        public Vector3 throw_force;
        public SphereCollider sphereCollider;

        PlayerCharacterController player;
        public GameObject[] enemies;
        public ParticleSystem particle;

        void Start()
        {
            // The enemy list is taken once at spawn, so enemies that appear during the fuse are
            // never damaged.
            enemies = GameObject.FindGameObjectsWithTag("enemy");
            Invoke("Explode", 3);
        }
        public void Explode()
        {
            for (int i = 0; i < enemies.Length; i++)
            {
                // Enemies killed during the fuse are gone and skipped.
                if (enemies[i] != null && Vector3.Distance(transform.position, enemies[i].transform.position) <= damageArea)
                {
                    Instantiate(particle, transform.position, Quaternion.identity);
                    // A null source is passed, so no attacker is credited.
                    enemies[i].GetComponent<Health>().TakeDamage(damage, null);
                }
            }
            particle.Play();  
            Invoke("DestroyObject", 3);

        }

        public void DestroyObject()
        {
            Destroy(gameObject);
        }
    }

}
