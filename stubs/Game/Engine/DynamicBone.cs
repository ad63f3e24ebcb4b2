// Stand-in for the DynamicBone asset (global DynamicBone): only what RainCycler and the game stand-in call.
// Holds its settings and weight; no bones are simulated because nothing is drawn.
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public enum UpdateMode
    {
        Normal,
        AnimatePhysics,
        UnscaledTime,
    }

    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public UpdateMode m_UpdateMode = UpdateMode.Normal;
    public float m_Damping = 0.1f;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity = 0.1f;
    public AnimationCurve m_ElasticityDistrib;
    private float m_Weight = 1f;

    public void SetWeight(float w)
    {
        m_Weight = w;
    }

    public float GetWeight() => m_Weight;
}
