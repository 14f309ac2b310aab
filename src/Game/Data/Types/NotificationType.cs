using Unity.Collections;

/// <summary>
/// None is 0, the default for an unset notification type.
/// </summary>
public enum NotificationType
{
	None,
	ProducedItem,
	OrderDelivered,
	DeliveryNoSpace, //it's a specialized version of the CrewQuartersFull which needs to stack the notifications only individual
	IngredientNeeded,
	NoCrewQuarters, //frees up all worker slots as potential targets
	CrewQuartersFull, //requires a specific quarters to be assigned to the worker
	WorkerReadyForPromotion,
	WorkerNoPath, //to indicate that a tages path can not be followed
	ResearchComplete,
	BottlerMissing,
	BottlersBusy,
	OutOfMoney, //indicates that the player currently has no money (used for NPCs working for salary)
	DeliveryNoMoney
}
