// Stand-in for the item/skill library's config classes: the plain settings a mod fills in to
// describe an item, its recipe requirements and a skill.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs;

public class ItemConfig
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string CraftingStation { get; set; }

    public string RepairStation { get; set; }

    public int MinStationLevel { get; set; }

    public float Weight { get; set; }

    public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

    public void AddRequirement(string item, int amount, int amountPerLevel) =>
        Requirements.Add(new RequirementConfig(item, amount, amountPerLevel));
}

public class RequirementConfig
{
    public RequirementConfig(string item, int amount, int amountPerLevel)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
    }

    public string Item { get; }

    public int Amount { get; }

    public int AmountPerLevel { get; }
}

public class SkillConfig
{
    public string Identifier { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public float IncreaseStep { get; set; }

    public Sprite Icon { get; set; }
}
