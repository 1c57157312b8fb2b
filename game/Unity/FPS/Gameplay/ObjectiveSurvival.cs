using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    //Objective to survive waves of enemies, every 5 waves a boss spawns as well
    [RequireComponent(typeof(Collider))]
    public class ObjectiveSurvival : Objective
    {
        //enemy prefabs that can spawn in a wave
        public List<GameObject> enemies = new List<GameObject>();
        //we need to spawn bosses every 5 levels
        public List<GameObject> bosses = new List<GameObject>();
        /// <summary>
        /// Each entry needs a Renderer, since its bounds are read during spawning.
        /// </summary>
        public List<GameObject> avoidSpawns = new List<GameObject>();
        //count of waves
        public int waveNumber;

        //kills for this wave
        public int killsNeeded = 5;
        //Kills total
        public int m_KillTotal;
        //Kills this wave
        public int waveKills;
        //how many additional enemys we spawn
        int additionalEnemies;
        //wait for 10s until new wave spawns
        public float waveDelay = 10;
        //timer for spawning new enemies
        public float timeLeftBetweenWaves;
        //for locking the while wave to check for if objective is completed
        public bool waveFinished;

        //we need to check for spawn points, bounds of the location basically, use Boundmin and Max values
        public Bounds spawnArea;

        protected override void Start()
        {
            base.Start();

            EventManager.AddListener<EnemyKillEvent>(OnEnemyKilled);

            // Bounds are read once here, so moving or resizing the collider later does not change
            // where enemies spawn.
            spawnArea = GetComponent<Collider>().bounds;
        }

        void OnEnemyKilled(EnemyKillEvent evt)
        {
            // Kills after completion are ignored so counters stop changing.
            if (IsCompleted)
                return;

            // increment the kill counter
            m_KillTotal++;
                // The wave total shown is waveKills + killsNeeded, which stays constant as one
                // rises and the other falls, e.g. 2 + 3 = 5.
                waveKills++;
                //enemies that need to get killed;
                killsNeeded--;

                DisplayMessageEvent displayMessage = Events.DisplayMessageEvent;

                displayMessage.Message = killsNeeded + " enemies remaining";

                UpdateObjective(Description + " ", killsNeeded + "/" + (waveKills + killsNeeded), killsNeeded + " enemies remaining");
        }

        void Update()
        {
            // Rebuilt every frame so the label tracks waveNumber without extra bookkeeping.
            Description = "Wave " + waveNumber + " - enemies remaining:";
            //first wave has no delay or anything, if after first kill no enemies remain or after waves
            //If wave is over
            if (killsNeeded <= 0 && !waveFinished)
            {
                //we don't want this running all the time, lock it
                waveFinished = true;
                //We have a delay before starting a new wave, that way the player has time to react
                timeLeftBetweenWaves = waveDelay;

                //update UI text
                UpdateObjective("", "", "Wave complete");
                //increase wave number
                waveNumber++;

                DisplayMessageEvent displayMessage = Events.DisplayMessageEvent;
                displayMessage.Message = "Wave Complete";

                //every two levels we get more enemies spawned
                if (waveNumber % 2 == 0 && waveNumber != 0)
                {
                    // Runs after waveNumber++, so the bonus is added when waves 2, 4, 6 finish;
                    // next wave sizes go 5, 6, 6, 7, 7.
                    additionalEnemies++;
                }
            }
            //if on first level or waves not yet complete
            else if (killsNeeded > 0)
            {
                // Clears the lock once a wave has enemies left, so the next completion is detected
                // again.
                waveFinished = false;
            }
            //when a wave is finished we can start the next wave
            if (waveFinished)
            {
                //every frame subtract time
                timeLeftBetweenWaves -= Time.deltaTime;

                //if timer reaches 0 we start spawning enemies
                if (timeLeftBetweenWaves <= 0)
                {
                    //update text from last time before
                    UpdateObjective("", "", "New wave starting");

                    // Base of 5 plus the bonus; on boss waves spawnEnemies adds one more for the
                    // boss.
                    killsNeeded = 5 + additionalEnemies;
                    //reset the wave kills
                    waveKills = 0;
                    //don't enter this again and we start with calculating new enemies
                    waveFinished = false;

                    //refresh displayMessage to swap back to enemy counter
                    DisplayMessageEvent displayMessage = Events.DisplayMessageEvent;
                    displayMessage.Message = killsNeeded + " enemies remaining";

                    // Sent before spawnEnemies, so on a boss wave the counter shows the size
                    // without the boss, e.g. 9/9 rather than 10/10.
                    UpdateObjective(Description + " ", killsNeeded + "/" + (waveKills + killsNeeded), killsNeeded + " enemies remaining");

                    //spawn enemies
                    spawnEnemies();

                    
                    //Check if this wave contains a boss, we do this after spawnEnemies so the objective remains 9/9 instead of 10/10
                    if (waveNumber % 5 == 0)
                    {
                        // Same modulo test as in spawnEnemies, so the message appears exactly when
                        // a boss spawns.
                        UpdateObjective("", "", "Boss incoming!");
                    }
                    
                }
            }
        }

        //spawns random enemies with increasing levels after some waves and if wave%5
        public void spawnEnemies()
        {
            //Spawn enemies depending on wave

            for(int i = 0; i < killsNeeded; i++)
            {
                // Y is random too, so spawn height anywhere inside the collider bounds.
                float posX = Random.Range(spawnArea.min.x, spawnArea.max.x);
                float posY = Random.Range(spawnArea.min.y, spawnArea.max.y);
                float posZ = Random.Range(spawnArea.min.z, spawnArea.max.z);

                Vector3 randomPos = new Vector3(posX, posY, posZ);

                //we don't want enemies to spawn inside other gameobjects, so keep picking positions while inside an object of the avoidspawn list
                // Every object is checked again for each new point. After 100 picks (objects
                // covering the whole spawn area) the last point is kept.
                int tries = 0;
                while(tries++ < 100 && avoidSpawns.Exists(avoid => avoid.GetComponent<Renderer>().bounds.Contains(randomPos)))
                {
                    Debug.Log("Is in object");
                    posX = Random.Range(spawnArea.min.x, spawnArea.max.x);
                    posY = Random.Range(spawnArea.min.y, spawnArea.max.y);
                    posZ = Random.Range(spawnArea.min.z, spawnArea.max.z);

                    randomPos = new Vector3(posX, posY, posZ);
                }

                //now we spawn a random enemy from the enemy list that we can edit in the unity editor

                //waves below 3
                if (waveNumber < 3)
                {
                    // Early waves use only the first two prefabs; the list needs at least 2
                    // entries, and at least 5 from wave 3.
                    Instantiate(enemies[Random.Range(0, 2)], randomPos, Quaternion.identity);
                }
                //waves from 3-5
                else if (waveNumber >= 3 && waveNumber <= 5)
                {
                    Instantiate(enemies[Random.Range(0, 5)], randomPos, Quaternion.identity);
                }
                //after wave 5 any enemy from the list can spawn
                else if (waveNumber >= 5)
                {
                    // Wave 5 is already taken by the previous branch, so this covers wave 6
                    // onward.
                    Instantiate(enemies[Random.Range(0, enemies.Count)], randomPos, Quaternion.identity);
                }
            }


            //every 5 waves we want to add +1 more enemies AND a boss level is placed randomly on the map
            if (waveNumber % 5 == 0)
            {
                //so we can spawn 9/9 and a boss
                killsNeeded += 1;
                float posX = Random.Range(spawnArea.min.x, spawnArea.max.x);
                float posY = Random.Range(spawnArea.min.y, spawnArea.max.y);
                float posZ = Random.Range(spawnArea.min.z, spawnArea.max.z);

                Vector3 randomPos = new Vector3(posX, posY, posZ);
                //we don't want the boss to spawn inside other gameobjects, so keep picking positions while inside an object of the avoidspawn list
                int tries = 0;
                while (tries++ < 100 && avoidSpawns.Exists(avoid => avoid.GetComponent<Renderer>().bounds.Contains(randomPos)))
                {
                    Debug.Log("Is in object");
                    posX = Random.Range(spawnArea.min.x, spawnArea.max.x);
                    posY = Random.Range(spawnArea.min.y, spawnArea.max.y);
                    posZ = Random.Range(spawnArea.min.z, spawnArea.max.z);

                    randomPos = new Vector3(posX, posY, posZ);
                }

                // The boss counts toward killsNeeded via the +1 above; the bosses list must not be
                // empty on waves divisible by 5.
                Instantiate(bosses[Random.Range(0, bosses.Count)], randomPos, Quaternion.identity);
            }

        }


        void OnDestroy()
        {
            // Unsubscribe so the event manager does not call into a destroyed objective.
            EventManager.RemoveListener<EnemyKillEvent>(OnEnemyKilled);
        }
    }
}
