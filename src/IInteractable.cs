/// <summary>
/// Lets an object offer prompt text and act on a player inventory.
/// </summary>
public interface IInteractable
{
	string Prompt(PlayerInventory inv);
	void Interact(PlayerInventory inv);
}
