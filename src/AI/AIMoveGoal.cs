/*
 * Describes where an AI agent should move, at what speed, how it should face on arrival and,
 * optionally, which path to follow. Every constructor defaults to Normal speed, 1.0 modifiers,
 * facing the move direction and a fresh AIPathInfo; the path-only constructor leaves the target at
 * the origin. Equality tolerates small float differences and judges paths only by length and
 * endpoints. Clear resets a goal in place to a stopped state.
 */
using System;
using UnityEngine;

namespace Elnevel.AI {
[Serializable]
public struct AIMoveGoal {
    // Position of destination
    public Vector3 target;

    // Specify speed
    public AIMoveSpeedType speed;
    /// <summary>
    /// Both modifiers start at 1.0 in every constructor and after Clear.
    /// </summary>
    public float speedMod;
    public float accelerationMod;

    // Specify orientation to adopt at destination
    public AIFaceGoal face;

    // Follow a path if set.
    // Working path will be generated from path.
    public AIPathInfo path;

    public AIMoveGoal (Vector3 target) {
        this.target = target;
        this.speed = AIMoveSpeedType.Normal;
        this.speedMod = 1.0f;
        this.accelerationMod = 1.0f;
        this.face = new AIFaceGoal (AIFaceType.MoveDirection);
        this.path = new AIPathInfo();
    }

    public AIMoveGoal (Vector3 target, AIMoveSpeedType speed) {
        this.target = target;
        this.speed = speed;
        this.speedMod = 1.0f;
        this.accelerationMod = 1.0f;
        this.face = new AIFaceGoal (AIFaceType.MoveDirection);
        this.path = new AIPathInfo();
    }
    
    public AIMoveGoal (Vector3 target, AIMoveSpeedType speed, AIFaceGoal face) {
        this.target = target;
        this.speed = speed;
        this.speedMod = 1.0f;
        this.accelerationMod = 1.0f;
        this.face = face;
        this.path = new AIPathInfo();
    }

    public AIMoveGoal (AIPathInfo path) {
        this.path = path;
        target = Vector3.zero;
        this.speed = AIMoveSpeedType.Normal;
        this.speedMod = 1.0f;
        this.accelerationMod = 1.0f;
        this.face = new AIFaceGoal (AIFaceType.MoveDirection);
    }

    public override bool Equals(object obj) {
        return base.Equals(obj);
    }

    /// <summary>
    /// Delegates to operator ==, so the tolerant comparisons below apply here too.
    /// </summary>
    public bool Equals(AIMoveGoal g) {
        if (this.GetType() != g.GetType())
            return false;

        return this == g;
    }
        
    public override int GetHashCode() {
        return base.GetHashCode();
    }

    public static bool operator == (AIMoveGoal lg, AIMoveGoal rg) {
        if (lg.speed != rg.speed) {
            return false;
        }

        // Mathf.Approximately allows tiny float differences, so 1.0 and 1.0000001 count as the
        // same modifier.
        if (!Mathf.Approximately(lg.speedMod, rg.speedMod)) {
            return false;
        }

        if (!Mathf.Approximately(lg.accelerationMod, rg.accelerationMod)) {
            return false;
        }

        if (lg.face != rg.face) {
            return false;
        }

        // Unity's Vector3 inequality is approximate, so targets differing only by float noise
        // still match.
        if (lg.target != rg.target) {
            return false;
        }

        // Paths are compared only when both have points; if either is null, paths are ignored, so
        // a goal with a path can equal one without.
        if (lg.path.points != null && rg.path.points != null) {
            // Paths with equal length, start and end count as equal even if their middle points
            // differ.
            bool pathsAreSimilar = Mathf.Approximately(lg.path.length, rg.path.length);
            pathsAreSimilar = pathsAreSimilar && (lg.path.StartPoint == rg.path.StartPoint);
            pathsAreSimilar = pathsAreSimilar && (lg.path.EndPoint == rg.path.EndPoint);

            if (!pathsAreSimilar) {
                return false;
            }
        }

        return true;
    }

    public static bool operator != (AIMoveGoal lg, AIMoveGoal rg) {
        return !(lg == rg);
    }


    public override string ToString() {
        return string.Format ("Target: {0}, Speed: {1}, Speed Mod: {2}, Acceleration Mod: {3}, Facing: {4}", this.target, this.speed, this.speedMod, this.accelerationMod, this.face.ToString());
    }

    public void Clear () {
        target.x = 0;
        target.y = 0;
        target.z = 0;
        // Clearing uses Stopped, not the Normal speed the constructors set.
        speed = AIMoveSpeedType.Stopped;
        speedMod = 1.0f;
        accelerationMod = 1.0f;
        face.Clear();
        path.Clear();
    }
}
}
