/*
 * Mutable bundle of everything saved for one character. The constructor replaces null components
 * with fresh empty ones. Health holds FullHealth (-1) to mean full health, whose actual value
 * depends on skills and worn equipment and is worked out by ResolveHealth.
 */
namespace GameCore;
public sealed class CharacterRecord
{
	public CharacterState State;
	public SkillSet Skills;
	public Inventory Inventory;
	public Equipment Equipment;
	public Bank Bank;
	public int Health;
	public const int FullHealth = -1;
	public Appearance Appearance;
	public StationKit StationKit;
	public QuestLog Quests;
	public CollectionLog Collection;
	public CharacterRecord(in CharacterState state, SkillSet skills, Inventory inventory, Equipment equipment, int health = FullHealth, Appearance appearance = default(Appearance), Bank bank = null, StationKit stationKit = default(StationKit), QuestLog quests = null, CollectionLog collection = null)
	{
		State = state;
		Skills = skills ?? new SkillSet();
		Inventory = inventory ?? new Inventory();
		Equipment = equipment ?? new Equipment();
		Health = health;
		Appearance = appearance;
		Bank = bank ?? new Bank();
		StationKit = stationKit;
		Quests = quests ?? new QuestLog();
		Collection = collection ?? new CollectionLog();
	}
	public static CharacterRecord Spawn()
	{
		CharacterState atOrigin = CharacterState.AtOrigin;
		// Spawn sets the Unplaced sentinel so IsUnplaced reports true for a brand-new character.
		atOrigin.Position = CharacterState.Unplaced;
		return new CharacterRecord(in atOrigin, new SkillSet(), new Inventory(), new Equipment());
	}
	public int ResolveHealth(ItemDefSet items)
	{
		int maximum = CombatRules.MaxHealthFor(Skills, WornStats(items));
		// With a maximum of 50: a Health of -1 gives 50, 70 gives 50, 30 gives 30, and any other
		// negative value gives 0.
		if (Health == FullHealth || Health > maximum)
		{
			return maximum;
		}
		if (Health >= 0)
		{
			return Health;
		}
		return 0;
	}
	public EquipmentStats WornStats(ItemDefSet items)
	{
		// Without equipment or item definitions, the worn stats are all defaults.
		if (Equipment != null && items != null)
		{
			return Equipment.Totals(items);
		}
		return default(EquipmentStats);
	}
	public CharacterRecord Clone()
	{
		// Component objects are copied through their own Clone methods. State is a struct and is
		// copied by value.
		return new CharacterRecord(in State, Skills.Clone(), Inventory.Clone(), Equipment.Clone(), Health, Appearance, Bank.Clone(), StationKit, Quests.Clone(), Collection.Clone());
	}
}
