// Stand-in for the game's own classes: only the members the plug-in calls or patches, plus
// the state the host (example, tests) sets. The real game holds these in Assembly-CSharp.dll.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Holds only the game state and calls the plug-in touches. Hurt lowers health, never below zero,
/// and calls PlayerDeath at zero unless the player is already dead. HurtCollider.PlayerHurt applies
/// the damage locally in single-player or to this client's own avatar, and otherwise through
/// HurtOther, whose body is empty.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public string playerName;
    public bool deadSet;
    public PhotonView photonView;
    public PlayerHealth playerHealth;

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;

    public void Hurt(int damage, int enemyIndex)
    {
        if (playerAvatar.deadSet)
        {
            return;
        }
        health = Mathf.Max(0, health - damage);
        if (health == 0)
        {
            playerAvatar.PlayerDeath(enemyIndex);
        }
    }

    // Stands for the hurt sent to the client that owns this player, which applies it there.
    public void HurtOther(int damage, int enemyIndex)
    {
    }
}

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public int playerDamage = 100;

    public void PlayerHurt(PlayerAvatar player)
    {
        if (!SemiFunc.IsMultiplayer() || player.photonView.IsMine)
        {
            player.playerHealth.Hurt(playerDamage, -1);
        }
        else
        {
            player.playerHealth.HurtOther(playerDamage, -1);
        }
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int playerDamage = 100;

    // Hurts the player that the object hits.
    public void OnCollisionStay(Collision collision)
    {
        PlayerAvatar player = collision.gameObject.transform.GetComponentInParent<PlayerAvatar>();
        if (player != null)
        {
            player.playerHealth.Hurt(playerDamage, -1);
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public PlayerAvatar lastPlayerGrabbing;
}

public class Item
{
    public string itemName;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
}

public class ParticlePrefabExplosion : MonoBehaviour
{
}

public class ItemGunBullet : MonoBehaviour
{
}

public enum InputKey
{
    Map
}

public static class SemiFunc
{
    public static bool multiplayer;
    public static bool runIsLevel = true;
    public static readonly List<Enemy> enemiesSpawned = new List<Enemy>();
    public static readonly HashSet<InputKey> keysHeld = new HashSet<InputKey>();

    // An enemy from the spawned list; null out of range.
    public static Enemy EnemyGetFromIndex(int enemyIndex) =>
        enemyIndex >= 0 && enemyIndex < enemiesSpawned.Count ? enemiesSpawned[enemyIndex] : null;

    public static bool IsMultiplayer() => multiplayer;

    public static bool RunIsLevel() => runIsLevel;

    public static bool InputHold(InputKey key) => keysHeld.Contains(key);
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
    }

    public void ResetProgress()
    {
        levelsCompleted = 0;
    }
}

public class RoundDirector : MonoBehaviour
{
    private void Start()
    {
    }
}
