namespace LormeVel.Core;
