// Stand-in for UnityEngine.ParticleSystem (Unity engine): a particle system always brings its renderer, as src expects (GetComponent<ParticleSystemRenderer> after AddComponent<ParticleSystem>).
namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem
    {
    }
}
