// Stand-in for the Hydra volunteer host, the program HydraV1VolunteerHostManager starts beside the
// miner (the HydraHostPath setting). It does no volunteer compute: it writes READY on its standard
// output, which the manager takes as healthy, and then stays up until it is stopped (killed or Ctrl+C).
Console.WriteLine("READY");
Thread.Sleep(Timeout.Infinite);
