/// <summary>
/// Declares the game's shared enumerations for ingredients, potions, effects, monsters, wizard
/// animations, spells and menu icons; none sets explicit values, so each member's number is its
/// zero-based position and reordering members changes it.
/// </summary>
public enum Ingredient { EmberRoot, MoonDew, GlowShroom, WindFeather, FrostLeaf, ShadowCrystal, StarDust, TrollToenail, BubbleFruit, VoidPearl }

public enum PotionType
{
	/// <summary>
	/// None is zero, so it is the default value of any unset PotionType.
	/// </summary>
	None,
	Healing,
	Swiftness,
	Leaping,
	Fire,
	Frost,
	Poison,
	Gust,
	Shield,
	Invisibility,
	Lightning,
	Smoke,
	Teleport,
	Giant,
	Shrink,
	Confusion,
	Levitation,
	Vortex,
	Chaos,
	MegaWobble,
	RainbowChaos,
	Phoenix,
	Chicken,
	Balloon,
	BigHead,
	Sneeze,
	Banana,
	Pie,
	Disco
}

public enum EffectType
{
	Speed,
	Leap,
	Slow,
	Burn,
	Poison,
	Regen,
	Shield,
	Invisible,
	Giant,
	Tiny,
	Confused,
	Levitate,
	Chicken,
	Balloon,
	BigHead,
	Sneezy,
	Slippery,
	Creamed,
	Dancing,
	Flat
}

public enum MonsterKind
{
	Slime,
	Troll,
	MushroomKing
}

public enum WizardAnim
{
	None,
	Throw,
	Drink,
	Cast,
	Cheer,
	Stir,
	Read,
	Wave,
	Taste,
	Point,
	Dance,
	Laugh,
	Taunt
}

public enum Spell
{
	Zap,
	Fireball,
	WobbleBlast,
	Blink,
	Heal,
	Meteor
}

public enum MenuIcon
{
	None,
	Potion,
	PartyHat,
	Arrow,
	ArrowBack,
	Signal,
	Chat,
	Cross,
	Fire,
	Wind,
	Tree,
	Copy,
	Key
}
