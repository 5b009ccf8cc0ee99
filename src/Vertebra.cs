// A point of a spline's spine (SplineData.Vertebra), which files outside SplineData name without
// the outer class.
global using Vertebra = SplineData.Vertebra;
