using System.Numerics;

namespace TelreDex.Core.Analysis;

/// <summary>
/// Opções do cálculo do traçado de corrida.
/// </summary>
public sealed class RacingLineOptions
{
    public float EdgeMarginM { get; set; } = 0.75f;           // margem em relação à borda da pista

    public float StepM { get; set; } = 2.0f;
    public int Iterations { get; set; } = 5000;
    public float ShortestPathWeight { get; set; } = 0.02f;

    /// <summary>
    /// A zero default means no grip or braking limit is supplied here.
    /// </summary>
    public float LateralGripG { get; set; }

    public float BrakeDecelG { get; set; }
}

/// <summary>Uma curva do traçado.</summary>
public sealed class Corner
{
    public int Number { get; set; }
    /// <summary>
    /// Distances are measured along the racing line, with StartS ≤ ApexS ≤ EndS.
    /// </summary>
    public float StartS { get; set; }        // início (arco do traçado)
    public float EndS { get; set; }          // fim (arco do traçado)
    public float ApexS { get; set; }         // ápice (arco do traçado)
    public float MinSpeed { get; set; }      // velocidade mínima na curva
    public bool Left { get; set; }           // curva para a esquerda

    public string Name => $"C{Number}";
}
