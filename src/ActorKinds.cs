/*
 * Maps an enemy's flag bits to one actor kind, taking the highest tier that is set, and gives each
 * kind a log label and a boss-tier test.
 */
namespace MegabonkLevels;

public static class ActorKinds
{
    private const int Elite = 1 << 0;
    private const int Boss = 1 << 1;
    private const int StageBoss = 1 << 2;
    private const int SummonerMiniboss = 1 << 4;
    private const int FinalBoss = 1 << 5;

    public static ActorKind Of(int enemyFlags)
    {
        // The checks run from the highest tier down, so flags 33 (final boss plus elite) give
        // FinalBoss. Bit 3 is never tested, so flags of 8 alone give Enemy.
        if ((enemyFlags & FinalBoss) != 0) return ActorKind.FinalBoss;
        if ((enemyFlags & StageBoss) != 0) return ActorKind.StageBoss;
        if ((enemyFlags & (Boss | SummonerMiniboss)) != 0) return ActorKind.Miniboss;
        if ((enemyFlags & Elite) != 0) return ActorKind.Elite;
        return ActorKind.Enemy;
    }

    public static bool IsBossTier(ActorKind kind) => kind is ActorKind.FinalBoss or ActorKind.StageBoss or ActorKind.Miniboss;

    public static string Label(ActorKind kind) => kind switch
    {
        ActorKind.FinalBoss => "final boss:",
        ActorKind.StageBoss => "boss:",
        ActorKind.Miniboss => "miniboss:",
        ActorKind.Elite => "elite:",
        _ => "enemy:",
    };
}
