using EntityStates; using RoR2; using UnityEngine;
namespace YoungNeji{
}
