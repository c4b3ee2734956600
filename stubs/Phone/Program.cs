// Stand-in for the phone: starts the app and reads the user's commands from standard input.
new IxleTec.Phone.Phone(Console.Out).Run(Console.In);
