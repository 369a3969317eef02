// Stand-in for the game's processing stations (smelter, kiln, windmill, ...): ore and fuel in, products out on the ground.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_produceEffects = new EffectList();
    public Transform m_outputPoint;
    [NonSerialized] public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // -- the record: queue, fuel, timers -------------------------------------------------------------

    int GetQueueSize() => Zdo != null ? Zdo.GetInt("queued", 0) : 0;
    string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0", "") : "";

    void QueueOre(string name)
    {
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set("queued", n + 1);
    }

    void RemoveOneOre()
    {
        int n = GetQueueSize();
        if (n == 0) return;
        for (int i = 1; i < n; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i, ""));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set("queued", n - 1);
    }

    float GetFuel() => Zdo != null ? Zdo.GetFloat("fuel", 0f) : 0f;
    void SetFuel(float fuel) => Zdo.Set("fuel", fuel);
    float GetBakeTimer() => Zdo != null ? Zdo.GetFloat("bakeTimer", 0f) : 0f;
    void SetBakeTimer(float t) => Zdo.Set("bakeTimer", t);

    public float GetAccumulator() => Zdo != null ? Zdo.GetFloat("accTime", 0f) : 0f;
    public void SetAccumulator(float t) { if (Zdo != null) Zdo.Set("accTime", t); }

    // Time since the last call, from the time kept on the record.
    public double GetDeltaTime()
    {
        if (Zdo == null) return 0.0;
        // Elapsed time is taken from Unity's Time.time, kept as a float on the record, so it
        // restarts with each play session; the game measures it from the network time and stores
        // it as ticks.
        float now = Time.time;
        float last = Zdo.GetFloat("StartTime", now);
        Zdo.Set("StartTime", now);
        return Math.Max(0.0, now - last);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    // -- running -------------------------------------------------------------------------------

    void UpdateSmelter()
    {
        if (Zdo == null || !m_nview.IsOwner()) return;
        float acc = Mathf.Min(GetAccumulator() + (float)GetDeltaTime(), 3600f);
        while (acc >= 1f)
        {
            acc -= 1f;
            string ore = GetQueuedOre();
            // Nothing but ore and fuel is checked before a second of work is counted; the game
            // also idles a station that needs a roof and has none.
            if (ore == "" || (m_fuelItem != null && GetFuel() < m_fuelPerProduct)) continue;
            float bake = GetBakeTimer() + 1f;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                if (m_fuelItem != null) SetFuel(GetFuel() - m_fuelPerProduct);
                RemoveOneOre();
                QueueProcessed(ore);
            }
            SetBakeTimer(bake);
        }
        SetAccumulator(acc);
        if (GetQueueSize() == 0) FlushStack();
    }

    void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        string held = Zdo.GetString("SpawnOre", "");
        if (held != "" && held != ore) FlushStack();
        int amount = Zdo.GetInt("SpawnAmount", 0) + 1;
        Zdo.Set("SpawnOre", ore);
        Zdo.Set("SpawnAmount", amount);
        ItemConversion c = GetItemConversion(ore);
        int max = c != null && c.m_to != null ? c.m_to.m_itemData.m_shared.m_maxStackSize : 1;
        if (amount >= max) FlushStack();
    }

    void FlushStack()
    {
        if (Zdo == null) return;
        string ore = Zdo.GetString("SpawnOre", "");
        int amount = Zdo.GetInt("SpawnAmount", 0);
        Zdo.Set("SpawnOre", "");
        Zdo.Set("SpawnAmount", 0);
        if (ore != "" && amount > 0) Spawn(ore, amount);
    }

    void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null || c.m_to == null || stack <= 0) return;
        m_produceEffects?.Create(transform.position, transform.rotation);
        Drop(c.m_to.gameObject, stack, OutputPoint());
    }

    Vector3 OutputPoint() => m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward * 1.5f + Vector3.up * 0.5f;

    static void Drop(GameObject prefab, int stack, Vector3 at)
    {
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        int max = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
        while (stack > 0)
        {
            int n = Mathf.Min(stack, max);
            stack -= n;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at + UnityEngine.Random.insideUnitSphere * 0.2f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.m_itemData.m_stack = n;
            ItemDrop.OnCreateNew(drop, true);
        }
    }

    // -- filling -------------------------------------------------------------------------------

    static string PrefabOf(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    static void Say(string text)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    /// <summary>Puts one ore into the station from the user's inventory; with no item given, the first one it can work.</summary>
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        // The ore leaves the user's inventory and enters the queue right here; in the game the
        // adding goes by RPC to the station's owner, which does the queueing.
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv == null || Zdo == null) return false;
        if (item == null)
            foreach (ItemConversion c in m_conversion)
            {
                if (c == null || c.m_from == null) continue;
                item = inv.GetAllItems().Find(it => PrefabOf(it) == c.m_from.gameObject.name);
                if (item != null) break;
            }
        if (item == null) { Say("You have nothing this " + m_name + " can use."); return false; }
        string name = PrefabOf(item);
        if (GetItemConversion(name) == null) { Say(m_name + " can't use " + item.m_shared.m_name + "."); return false; }
        if (GetQueueSize() >= m_maxOre) { Say(m_name + " is full."); return false; }
        if (!inv.RemoveItem(item, 1)) return false;
        QueueOre(name);
        Say("Added " + item.m_shared.m_name + " to " + m_name + ".");
        return true;
    }

    /// <summary>Puts one fuel into the station from the user's inventory.</summary>
    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv == null || Zdo == null || m_fuelItem == null) return false;
        string fuel = m_fuelItem.gameObject.name;
        if (item != null && PrefabOf(item) != fuel) { Say(m_name + " burns only " + m_fuelItem.m_itemData.m_shared.m_name + "."); return false; }
        if (GetFuel() > m_maxFuel - 1) { Say(m_name + " has all the fuel it can take."); return false; }
        if (item == null) item = inv.GetAllItems().Find(it => PrefabOf(it) == fuel);
        if (item == null) { Say("You have no " + m_fuelItem.m_itemData.m_shared.m_name + "."); return false; }
        if (!inv.RemoveItem(item, 1)) return false;
        SetFuel(GetFuel() + 1f);
        Say("Added " + item.m_shared.m_name + " to " + m_name + ".");
        return true;
    }

    // -- hover ---------------------------------------------------------------------------------

    string State()
    {
        string text = m_name + "\nOre " + GetQueueSize() + "/" + m_maxOre;
        if (m_fuelItem != null) text += ", fuel " + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel;
        return text;
    }

    string OnHoverAddOre()
    {
        string ore = GetQueuedOre();
        return State() + (ore != "" ? "\nWorking " + ore : "") + "\n[Add ore]";
    }

    string OnHoverAddFuel() => State() + "\n[Add " + (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "fuel") + "]";

    string OnHoverEmptyOre() => State() + "\nEmpty\n[Add ore]";

    public string GetHoverText()
    {
        if (m_fuelItem != null && GetFuel() < m_fuelPerProduct) return OnHoverAddFuel();
        return GetQueueSize() == 0 ? OnHoverEmptyOre() : OnHoverAddOre();
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    // -- when it goes --------------------------------------------------------------------------

    void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner()) DropAllItems();
    }

    // Everything still inside comes out on the ground: the queued ore, the fuel and any held output.
    void DropAllItems()
    {
        if (Zdo == null) return;
        FlushStack();
        Vector3 at = transform.position + Vector3.up;
        var counts = new Dictionary<string, int>();
        int n = GetQueueSize();
        for (int i = 0; i < n; i++)
        {
            string ore = Zdo.GetString("item" + i, "");
            if (ore != "") counts[ore] = (counts.TryGetValue(ore, out int k) ? k : 0) + 1;
            Zdo.Set("item" + i, "");
        }
        Zdo.Set("queued", 0);
        foreach (var kv in counts)
        {
            ItemConversion c = GetItemConversion(kv.Key);
            if (c != null && c.m_from != null) Drop(c.m_from.gameObject, kv.Value, at);
        }
        int fuel = Mathf.FloorToInt(GetFuel());
        SetFuel(0f);
        if (m_fuelItem != null && fuel > 0) Drop(m_fuelItem.gameObject, fuel, at);
    }
}
