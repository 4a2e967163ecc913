namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine; using TMPro;
/// <summary>
/// Floating text rises at .65 units per second, faces the main camera and destroys itself once
/// until passes.
/// </summary>
public sealed class StudyFloat:MonoBehaviour{public float until;public TextMeshPro label;void Update(){if(Time.time>until){Destroy(gameObject);return;}transform.position+=Vector3.up*Time.deltaTime*.65f;if(Camera.main)transform.rotation=Camera.main.transform.rotation;}}
