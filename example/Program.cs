// Plays the loader's and the game's part on the stand-ins: the loader creates the plug-in, the
// game starts a level and lets players die; the plug-in's own log lines are the output.
using HowTheyDied;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

internal static class Program
{
    private static PlayerAvatar Spawn(string name, Player owner, int viewID)
    {
        GameObject body = new GameObject("PlayerAvatar");
        PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.playerHealth = body.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.photonView = body.AddComponent<PhotonView>();
        avatar.photonView.Owner = owner;
        avatar.photonView.ViewID = viewID;
        return avatar;
    }

    private static void Main()
    {
        // The loader.
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();

        // The game starts a run and its first level.
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Level").AddComponent<RoundDirector>();

        Player local = PhotonNetwork.NetworkingClient.LocalPlayer;
        PlayerAvatar alice = Spawn("Alice", local, 1001);
        PlayerAvatar bob = Spawn("Bob", local, 1002);
        PlayerAvatar carol = Spawn("Carol", local, 1003);

        // An enemy.
        GameObject predator = new GameObject("Enemy - Apex Predator(Clone)");
        Enemy enemy = predator.AddComponent<Enemy>();
        enemy.EnemyParent = predator.AddComponent<EnemyParent>();
        enemy.EnemyParent.enemyName = "Apex Predator";
        SemiFunc.enemiesSpawned.Add(enemy);
        alice.playerHealth.Hurt(100, 0);

        // A teammate's explosion.
        GameObject blast = new GameObject("Explosion");
        blast.AddComponent<ParticlePrefabExplosion>();
        HurtCollider hurt = blast.AddComponent<HurtCollider>();
        hurt.playerCausingHurt = alice;
        hurt.PlayerHurt(bob);

        // A thrown object.
        GameObject vase = new GameObject("Valuable Big Vase(Clone)");
        vase.AddComponent<PhysGrabObject>().lastPlayerGrabbing = bob;
        vase.AddComponent<PhysGrabObjectImpactDetector>().OnCollisionStay(new Collision { gameObject = carol.gameObject });

        // Multiplayer: this client (actor 1) hits Dave, who is owned by actor 2.
        SemiFunc.multiplayer = true;
        new GameObject("Level").AddComponent<RoundDirector>();
        Player other = new Player { ActorNumber = 2 };
        PlayerAvatar dave = Spawn("Dave", other, 2001);
        GameObject pit = new GameObject("Pit");
        pit.AddComponent<HurtCollider>().deathPit = true;
        pit.GetComponent<HurtCollider>().PlayerHurt(dave);

        // Dave's own client gets the cause, takes the hit, and sends the record to everyone.
        PhotonNetwork.NetworkingClient.LocalPlayer = other;
        PhotonNetwork.NetworkingClient.Service();
        dave.playerHealth.Hurt(100, -1);
        PhotonNetwork.NetworkingClient.Service();

        // The player holds the map key and a frame is drawn.
        SemiFunc.keysHeld.Add(InputKey.Map);
        manager.SendMessage("OnGUI");
    }
}
