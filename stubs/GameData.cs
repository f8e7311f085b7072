// Stand-in for the game's data blocks (GameData) and its rundown and game-state types (global namespace).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Player;

namespace GameData
{
    /// <summary>
    /// Data blocks of one type, looked up by persistent ID.
    /// </summary>
    public class GameDataBlockBase<T> where T : class
    {
        private static readonly Dictionary<uint, T> blocks = new Dictionary<uint, T>();

        public static void AddBlock(uint persistentID, T block)
        {
            blocks[persistentID] = block;
        }

        public static T GetBlock(uint persistentID)
        {
            T block;
            return blocks.TryGetValue(persistentID, out block) ? block : null;
        }
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public InventorySlot inventorySlot;
    }

    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public float health;
        public float healthRegenStartDelayAfterDamage;
        public float healthRegenRelMax;
        public float healthRegenDelay;
        public float healthRegenPerSecond;
    }
}

public enum eRundownTier
{
    TierA = 1,
    TierB,
    TierC,
    TierD,
    TierE
}

public struct pActiveExpedition
{
    public eRundownTier tier;
    public int expeditionIndex;
}

public static class RundownManager
{
    /// <summary>
    /// The expedition selected in the lobby.
    /// </summary>
    public static pActiveExpedition ActiveExpedition;

    public static pActiveExpedition GetActiveExpeditionData()
    {
        return ActiveExpedition;
    }
}

public enum eGameStateName
{
    Startup,
    Lobby,
    Generating,
    InLevel
}

public class GameState
{
    public virtual void Enter()
    {
    }

    public virtual void Exit()
    {
    }
}

public class GS_Startup : GameState
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Enter()
    {
    }
}

public class GS_Generating : GameState
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Exit()
    {
    }
}

public class GS_InLevel : GameState
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Enter()
    {
    }
}

public class GameStateManager
{
    private static readonly Dictionary<eGameStateName, GameState> states = new Dictionary<eGameStateName, GameState>
    {
        { eGameStateName.Startup, new GS_Startup() },
        { eGameStateName.Lobby, new GameState() },
        { eGameStateName.Generating, new GS_Generating() },
        { eGameStateName.InLevel, new GS_InLevel() },
    };

    private static GameState currentState;

    public static GameStateManager Current { get; } = new GameStateManager();

    public static eGameStateName CurrentStateName { get; private set; }

    public eGameStateName m_nextState;

    /// <summary>
    /// Sets the next state, leaves the current one, then enters the next.
    /// </summary>
    public static void ChangeState(eGameStateName next)
    {
        Current.m_nextState = next;
        currentState?.Exit();
        currentState = states[next];
        CurrentStateName = next;
        currentState.Enter();
    }
}
