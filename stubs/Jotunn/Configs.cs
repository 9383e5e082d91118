// Stand-in for the item/skill library's config classes: the plain settings a mod fills in to
// describe an item, its recipe requirements and a skill.
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs;

public class ItemConfig
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string CraftingStation { get; set; }

    public string RepairStation { get; set; }

    public int MinStationLevel { get; set; } = 1;

    public float? Weight { get; set; }

    public int Amount { get; set; } = 1;

    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
        Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel)).ToArray();
}

public class RequirementConfig
{
    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
        Recover = recover;
    }

    public string Item { get; set; }

    public int Amount { get; set; }

    public int AmountPerLevel { get; set; }

    public bool Recover { get; set; }
}

public class SkillConfig
{
    public string Identifier { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public float IncreaseStep { get; set; } = 1f;

    public Sprite Icon { get; set; }
}
