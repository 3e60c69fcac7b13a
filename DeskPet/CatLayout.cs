/*
 * Holds one drawing pose of a cat as a mutable value. It stores leg paths split into far and near
 * groups, body and stripe ellipses, the head, tail and chest, and a pivot with rotation and lift.
 */
using System.Collections.Generic;

namespace DeskPet;

public record struct CatLayout
{
    public List<CGMutablePath> farLegs = new();
    public List<CGMutablePath> nearLegs = new();
    public List<Ellipse> bodyParts = new();
    public List<Ellipse> stripeParts = new();
    public Tail? tail = null;
    public bool tailInFront = false;
    public Ellipse head = new Ellipse(CGPoint.zero, 11, 10);
    public double headR = 11.5;
    public CGVector faceShift = CGVector.zero;
    public CGPoint chest = CGPoint.zero;
    public double chestR = 6;
    public double bellyY = 10;
    public List<double> legBands = new();
    public bool socksOnBody = false;
    public CGPoint pivot = CGPoint.zero;
    public double rotation = 0;
    public double lift = 0;
    public List<CGMutablePath> overFace = new();
    public double headTilt = 0;
    public Ellipse? belly = null;
    public double bellyAlpha = 0;
    public double bristle = 0;
    public double headWedge = 0;

    /// <summary>
    /// Field initializers run only through this constructor. A default(CatLayout) leaves every list
    /// null and every number zero.
    /// </summary>
    public CatLayout()
    { }

    /// <summary>
    /// Adds faceShift to the head centre. With the zero default, the face sits exactly at head.c.
    /// </summary>
    public readonly CGPoint faceCenter => head.c + faceShift;
}
