/*
 * Keeps the required EdgeCollider2D shaped as a closed circle of Radius around the local origin,
 * rebuilding its points in Start and from Update, in edit mode as well as at runtime.
 */
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Rigidbody2D), typeof(EdgeCollider2D))]
public class CircleEdgeCollider2D : MonoBehaviour
{

	public float Radius = 1;
	public int NumPoints = 32;

	private EdgeCollider2D EdgeCollider;
	private float CurrentRadius;

	void Start()
	{
		CreateCircle();
	}

	void Update()
	{
		if(NumPoints != EdgeCollider.pointCount || CurrentRadius != Radius)
		{
			CreateCircle();
		}
	}

	private void CreateCircle()
	{
		var Vectors = new Vector2[NumPoints + 1];

		EdgeCollider = GetComponent<EdgeCollider2D>();

		// The loop runs to NumPoints inclusive, so the last point at angle 2π repeats the first
		// and closes the ring. With NumPoints 4 and Radius 1, it gives (0,1), (1,0), (0,-1),
		// (-1,0), (0,1).
		for(int i = 0; i <= NumPoints; i++)
		{
				var Angle = Mathf.PI * 2 / NumPoints * i;
				Vectors[i] = new Vector2(Mathf.Sin(Angle), Mathf.Cos(Angle)) * Radius;
		}

		EdgeCollider.points = Vectors;
		CurrentRadius = Radius;
	}

}
