/*
 * Room content bit flags, each a power of two, so masks combine; for example Equipment|Storage =
 * 1+2 = 3.
 */
using System;

[Flags]
public enum RoomContentType
{
	None = 0,
	Equipment = 1,
	Storage = 2,
	Shop = 4,
	ShopCabinet = 8,
	CustomerGuide = 16,
	Decor = 32,
	Furniture = 64,
	CrewQuarters = 128,
	Alchemy = 256,
	Marketing = 512,
	PlantHarvesting = 1024,
	MushroomHarvesting = 2048,
	ShopAttraction = 4096,
	Sales = 8192,
}
