using UnityEngine;

/// <summary>
/// Example wheel controller.
/// Requests Rigidbody component on Start.
/// 
/// WARNING: This is a very simple implementation for demonstration purpose. 
/// </summary>
public class ExampleWheelController : MonoBehaviour
{
    static class Uniforms
    {
        internal static readonly int _MotionAmount = Shader.PropertyToID("_MotionAmount");
    }

    public float acceleration;
    public Renderer motionVectorRenderer;

    Rigidbody m_Rigidbody;

    void Start()
    {
        // The Rigidbody must be on this object, or Update throws.
        m_Rigidbody = GetComponent<Rigidbody>();
        // Lets the spin reach 100 rad/s. The blur is -ω/100 clamped to ±0.25, so it stops growing
        // from 25 rad/s.
        m_Rigidbody.maxAngularVelocity = 100f;
    }

    void Update()
    {
        // Up spins around local -x and Down around +x. With neither key this script leaves the
        // spin as it is.
        if (Input.GetKey(KeyCode.UpArrow))
        {
            m_Rigidbody.AddRelativeTorque(new Vector3(-1f, 0, 0) * acceleration, ForceMode.Acceleration);
        }
        else if (Input.GetKey(KeyCode.DownArrow))
        {
            m_Rigidbody.AddRelativeTorque(new Vector3(1f, 0, 0) * acceleration, ForceMode.Acceleration);
        }

        // x motion vector from angular velocity
        // assume y-motion zero (we only support x-rotation)
        var xMotionVector = -m_Rigidbody.angularVelocity.x / 100f;

        // material properties block is not supported in DX11
        // work around is to dynamically create materials
        if (motionVectorRenderer)
            motionVectorRenderer.material.SetFloat(Uniforms._MotionAmount, Mathf.Clamp(xMotionVector, -0.25f, 0.25f));
    }
}
