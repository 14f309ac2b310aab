/*
 * Room-type bit flags that combine with OR; for example Shop|Sales is 4+1024 = 1028.
 */
using System;

[Flags]
public enum RoomType
{
	None = 0,
	Production = 1,
	Office = 2,
	Shop = 4,
	Staircase = 8,
	CrewQuarters = 16,
	AlchemyLab = 32,
	ResearchWorkshop = 64,
	Marketing = 128,
	Arboretum = 256,
	Dungeon = 512,
	Sales = 1024,
}
